using System.Windows;

namespace BeefRation;

public static class AppFont
{
    public static double Current { get; private set; } = 13;

    // Apply reaches only the windows open at that moment; every window opened later takes the
    // chosen size as it loads.
    static AppFont() => EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent,
        new RoutedEventHandler((sender, _) => ((Window)sender).FontSize = Current));

    public static void Apply(double size)
    {
        Current = Math.Clamp(size, 10, 16);
        foreach (Window window in Application.Current.Windows)
        {
            window.FontSize = Current;
        }
    }
}
