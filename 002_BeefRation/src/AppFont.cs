using System.Windows;

namespace BeefRation;

public static class AppFont
{
    public static double Current { get; private set; } = 13;

    public static void Apply(double size)
    {
        Current = Math.Clamp(size, 10, 16);
        foreach (Window window in Application.Current.Windows)
        {
            window.FontSize = Current;
        }
    }
}
