namespace BeefRation;

/// <summary>A page MainWindow hosts.</summary>
public interface IScreen
{
    void Refresh();

    /// <summary>Saves or settles pending edits; false keeps the user on the page.</summary>
    bool Flush();
}
