/*
 * Keeps the signed-in user's farms and formulas, and the current pick of each, loaded from the
 * database. LoadFarms reads the user's farms, picks the requested one or else the first, then
 * loads that farm's formulas the same way and raises Changed; selecting a farm goes through that
 * same path. ReplaceFormula swaps one formula in without raising Changed. Optimizer limits are
 * kept per formula id.
 */
using BeefRation.Core;

namespace BeefRation;

/// <summary>The signed-in user with the selected farm and formula that every page shares.</summary>
public sealed class AppSession
{
    /// <summary>
    /// An entry is made the first time a formula id is asked for and is never removed.
    /// </summary>
    private readonly Dictionary<long, OptimizeLimitMemory> _limits = [];

    public AppSession(AppDatabase database, UserRecord user)
    {
        Database = database;
        User = user;
        // Changed has no subscribers yet, so this first load selects the first farm and formula
        // without notifying anyone.
        LoadFarms(null, null);
    }

    public AppDatabase Database { get; }
    public UserRecord User { get; }
    public IReadOnlyList<FarmRecord> Farms { get; private set; } = [];
    public FarmRecord? Farm { get; private set; }
    public IReadOnlyList<FormulaRecord> Formulas { get; private set; } = [];
    public FormulaRecord? Formula { get; private set; }

    public event Action? Changed;

    public void LoadFarms(long? farmId, long? formulaId)
    {
        Farms = Database.GetFarms(User.Id);
        // A null or unknown id falls back to the first farm; with no farms, Farm stays null.
        Farm = Farms.FirstOrDefault(f => f.Id == farmId) ?? Farms.FirstOrDefault();
        LoadFormulas(formulaId);
        Changed?.Invoke();
    }

    public void SelectFarm(long id) => LoadFarms(id, null);

    public void SelectFormula(long id)
    {
        LoadFormulas(id);
        Changed?.Invoke();
    }

    public void ReloadFormulasKeepingSelection()
    {
        LoadFormulas(Formula?.Id);
        Changed?.Invoke();
    }

    /// <summary>Swaps in a fresh copy quietly: BatchView calls this from Refresh, which Changed triggers.</summary>
    public void ReplaceFormula(FormulaRecord formula)
    {
        Formulas = Formulas.Select(f => f.Id == formula.Id ? formula : f).ToList();
        if (Formula?.Id == formula.Id)
        {
            Formula = formula;
        }
    }

    /// <summary>The optimizer limits left for a formula; kept only while the program runs.</summary>
    public OptimizeLimitMemory LimitsFor(long formulaId)
    {
        if (!_limits.TryGetValue(formulaId, out var memory))
        {
            _limits[formulaId] = memory = new OptimizeLimitMemory();
        }
        return memory;
    }

    private void LoadFormulas(long? formulaId)
    {
        // With no farm, the list is empty and Formula becomes null.
        Formulas = Farm == null ? [] : Database.GetFormulas(Farm.Id);
        Formula = Formulas.FirstOrDefault(f => f.Id == formulaId) ?? Formulas.FirstOrDefault();
    }
}
