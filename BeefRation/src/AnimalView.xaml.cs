/*
 * Edits a formula's animal inputs, both as a page for the session's current formula and inside a
 * modal dialog through Prompt. Refresh fills the boxes from the formula, and Flush reads and
 * validates them, applies them to a fresh copy from the database, saves it and hands it back to
 * the session. Typing a start weight, choosing a breed, or changing the temperature or a stress
 * level fills in or corrects related boxes. Those handlers do nothing while _loading is set during
 * Fill.
 */
using System.Windows;
using System.Windows.Controls;
using BeefRation.Core;

namespace BeefRation;

public partial class AnimalView : UserControl, IScreen
{
    private readonly AppSession _session;
    /// <summary>Set while the boxes are filled in code, so the rule handlers don't rewrite them.</summary>
    private bool _loading;

    public AnimalView(AppSession session)
    {
        _session = session;
        InitializeComponent();
        AgeBox.ItemsSource = Named<AgeClass>(Catalogs.AgeName);
        BreedBox.ItemsSource = Catalogs.Breeds.Select(b => b.Name).ToList();
        SexBox.ItemsSource = Named<CattleSex>(Catalogs.SexName);
        MarblingBox.ItemsSource = Named<Marbling>(Catalogs.MarblingName);
        HeatBox.ItemsSource = Named<HeatStressLevel>(Catalogs.HeatName);
        ColdBox.ItemsSource = Named<ColdStressLevel>(Catalogs.ColdName);
    }

    /// <summary>
    /// Pairs each enum value with its display name, for example each AgeClass value with AgeName of
    /// that value.
    /// </summary>
    private static List<KeyValuePair<T, string>> Named<T>(Func<T, string> name) where T : struct, Enum =>
        Enum.GetValues<T>().Select(v => new KeyValuePair<T, string>(v, name(v))).ToList();

    public void Refresh()
    {
        // With no formula, the inputs are disabled and Fill(null) blanks every box.
        Inputs.IsEnabled = _session.Formula != null;
        Fill(_session.Formula?.ToAnimal());
    }

    /// <summary>
    /// Returns true when there is nothing to save, meaning no formula or one no longer in the
    /// database. Returns false when the inputs are rejected or Ui.Guard reports that applying or
    /// saving failed.
    /// </summary>
    public bool Flush()
    {
        if (_session.Formula == null) return true;
        var animal = Read();
        if (animal == null) return false;
        // The animal is applied to a copy reloaded from the database, and on success the session
        // gets that saved copy.
        var formula = _session.Database.GetFormula(_session.Formula.Id);
        if (formula == null) return true;
        if (!Ui.Guard(() => { formula.ApplyAnimal(animal); _session.Database.SaveFormula(formula); })) return false;
        _session.ReplaceFormula(formula);
        return true;
    }

    /// <summary>Asks for a formula's animal in a modal dialog, using the same inputs as the page.</summary>
    public static bool Prompt(Window owner, AppSession session, AnimalInput start, out AnimalInput animal)
    {
        var view = new AnimalView(session);
        view.Fill(start);
        AnimalInput? result = null;
        // result keeps the last successful Read from the dialog's check; if that never succeeds,
        // animal falls back to start.
        var accepted = Ui.Dialog(owner, "动物参数", view, () => (result = view.Read()) != null).ShowDialog() == true;
        animal = result ?? start;
        return accepted;
    }

    private void Fill(AnimalInput? a)
    {
        _loading = true;
        // A null input clears every selection, and Text leaves the number boxes empty.
        AgeBox.SelectedValue = a?.AgeClass;
        BreedBox.SelectedItem = a?.Breed;
        SexBox.SelectedValue = a?.Sex;
        MarblingBox.SelectedValue = a?.Marbling;
        HeatBox.SelectedValue = a?.HeatStress;
        ColdBox.SelectedValue = a?.ColdStress;
        StartBox.Text = Text(a?.StartWeight);
        EndBox.Text = Text(a?.EndWeight);
        MatureBox.Text = Text(a?.MatureWeight);
        GainBox.Text = Text(a?.DailyGain);
        BcsBox.Text = Text(a?.Bcs);
        PrevTempBox.Text = Text(a?.PreviousTemp);
        CurrentTempBox.Text = Text(a?.CurrentTemp);
        HumidityBox.Text = Text(a?.Humidity);
        NightTempBox.Text = Text(a?.LowestNightTemp);
        _loading = false;
    }

    /// <summary>
    /// Text(null) gives "", and any number is formatted with Num.N.
    /// </summary>
    private static string Text(double? value) => value is { } v ? Num.N(v) : "";

    /// <summary>Returns the validated inputs, or null after showing why they were rejected.</summary>
    private AnimalInput? Read()
    {
        // All nine number boxes must parse; the first failure shows one message and returns null.
        if (!Num.Try(StartBox.Text, out var start) || !Num.Try(EndBox.Text, out var end)
            || !Num.Try(MatureBox.Text, out var mature) || !Num.Try(GainBox.Text, out var gain)
            || !Num.Try(BcsBox.Text, out var bcs) || !Num.Try(PrevTempBox.Text, out var prev)
            || !Num.Try(CurrentTempBox.Text, out var current) || !Num.Try(HumidityBox.Text, out var humidity)
            || !Num.Try(NightTempBox.Text, out var night))
        { MessageBox.Show("体重、日增重、膘情评分、温度和湿度需要填数字。", "肉牛日粮配方"); return null; }
        // An unselected box falls back to Yearling, Steer, Ebf22 and no stress, and a missing
        // breed becomes an empty string.
        var animal = new AnimalInput
        {
            AgeClass = AgeBox.SelectedValue is AgeClass age ? age : AgeClass.Yearling,
            Breed = BreedBox.SelectedItem as string ?? "",
            Sex = SexBox.SelectedValue is CattleSex sex ? sex : CattleSex.Steer,
            StartWeight = start, EndWeight = end, MatureWeight = mature, DailyGain = gain, Bcs = bcs,
            Marbling = MarblingBox.SelectedValue is Marbling marbling ? marbling : Marbling.Ebf22,
            PreviousTemp = prev, CurrentTemp = current, Humidity = humidity, LowestNightTemp = night,
            // Enter on the dialog's OK skips the temperature box's LostFocus, so the check runs here too.
            HeatStress = Catalogs.HeatForTemperature(current, HeatBox.SelectedValue is HeatStressLevel heat ? heat : HeatStressLevel.None),
            ColdStress = Catalogs.ColdForTemperature(current, ColdBox.SelectedValue is ColdStressLevel cold ? cold : ColdStressLevel.None)
        };
        // Validate returns an error message, or null when the inputs pass.
        var error = animal.Validate();
        if (error == null) return animal;
        MessageBox.Show(error, "肉牛日粮配方");
        return null;
    }

    private void StartBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Example: a start weight of 300 sets the end weight to 350 and overwrites gain and body
        // condition score with the Catalogs values for 300.
        if (_loading || !Num.Try(StartBox.Text, out var start)) return;
        EndBox.Text = Num.N(start + 50);
        GainBox.Text = Num.N(Catalogs.DailyGainForStartWeight(start));
        BcsBox.Text = Num.N(Catalogs.BcsForStartWeight(start));
    }

    private void BreedBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing a breed replaces the mature weight with that breed's default.
        if (_loading || BreedBox.SelectedItem is not string breed) return;
        MatureBox.Text = Num.N(Catalogs.DefaultMatureWeight(breed));
    }

    /// <summary>A stress level only applies in its temperature range, so a choice is rechecked when it or the current temperature changes.</summary>
    private void Stress_Changed(object sender, RoutedEventArgs e)
    {
        // _loading is set around the corrections so that changing SelectedValue here does not run
        // this handler again.
        if (_loading || !Num.Try(CurrentTempBox.Text, out var temp)) return;
        _loading = true;
        if (HeatBox.SelectedValue is HeatStressLevel heat) HeatBox.SelectedValue = Catalogs.HeatForTemperature(temp, heat);
        if (ColdBox.SelectedValue is ColdStressLevel cold) ColdBox.SelectedValue = Catalogs.ColdForTemperature(temp, cold);
        _loading = false;
    }
}
