/*
 * Registers a handler that logs and shows any unhandled dispatcher exception and keeps the program
 * running, then opens the default database and shows the login window. If that start-up fails, the
 * error is logged and shown, and the program shuts down.
 */
using System.Windows;
using System.Windows.Threading;
using BeefRation.Core;

namespace BeefRation;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        DispatcherUnhandledException += OnUnhandled;
        try
        {
            new LoginWindow(AppDatabase.OpenDefault()).Show();
        }
        catch (Exception ex)
        {
            // With no window open nothing would end the program, so it ends here.
            AppLog.Write(ex);
            MessageBox.Show("程序无法启动：" + ex.Message, "肉牛日粮配方", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown();
        }
    }

    private static void OnUnhandled(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        AppLog.Write(e.Exception);
        MessageBox.Show("程序出错：" + e.Exception.Message, "肉牛日粮配方", MessageBoxButton.OK, MessageBoxImage.Error);
        // Marking the exception handled keeps the program running after the message is closed.
        e.Handled = true;
    }
}
