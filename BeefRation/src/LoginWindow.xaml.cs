/*
 * Runs the sign-in window, which switches between login, registration and password-reset modes,
 * checks the input, and calls the license client. After a successful server call it writes the
 * account into the local database and license store, then opens the main window and closes itself.
 * When sign-in fails only because the network is unavailable, it falls back to checking the local
 * password and the cached license. The `_busy` flag blocks overlapping submissions, and
 * `_secondsLeft` with the one-second timer drives the send-code cooldown. The last phone number
 * used is kept in a text file next to the database.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using BeefRation.Core;

namespace BeefRation;

public partial class LoginWindow : Window
{
  private readonly LicenseClient _license = new(LicenseSettings.Load());
  /// <summary>
  /// Each tick counts down `_secondsLeft`. The timer is stopped when the window closes.
  /// </summary>
  private readonly DispatcherTimer _countdown = new() { Interval = TimeSpan.FromSeconds(1) };
  private readonly AppDatabase _database;
  private readonly LocalLicenseStore _localLicense;
  /// <summary>
  /// Starts as Login, the first enum member. Only ShowMode changes it.
  /// </summary>
  private Mode _mode;
  private bool _busy;
  /// <summary>
  /// While this is above zero, SendCode_Click does nothing.
  /// </summary>
  private int _secondsLeft;

  public LoginWindow(AppDatabase database)
  {
    _database = database;
    _localLicense = LocalLicenseStore.ForDatabase(database);
    InitializeComponent();
    _countdown.Tick += CountdownTick;
    Closed += (_, _) => _countdown.Stop();
    // Enter is routed through Submit_Click, so the `_busy` guard applies to it as well.
    PasswordBox.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter) Submit_Click(this, new RoutedEventArgs());
    };
    ConfirmBox.KeyDown += (_, e) =>
    {
      if (e.Key == Key.Enter) Submit_Click(this, new RoutedEventArgs());
    };
    // A remembered valid number fills the phone box and moves focus to the password box.
    var previous = ReadLastPhone();
    if (previous is null)
    {
      PhoneBox.Focus();
    }
    else
    {
      PhoneBox.Text = previous;
      PasswordBox.Focus();
    }
  }

  private void Switch_Click(object sender, RoutedEventArgs e)
  {
    // Pressing this from Reset mode also leads back to Login.
    ShowMode(_mode == Mode.Login ? Mode.Register : Mode.Login);
  }

  private void Forgot_Click(object sender, RoutedEventArgs e)
  {
    ShowMode(Mode.Reset);
  }

  private void ShowMode(Mode mode)
  {
    _mode = mode;
    ModeText.Text = mode == Mode.Register ? "注册" : mode == Mode.Reset ? "重置密码" : "登录";
    SubmitButton.Content = mode == Mode.Register ? "注册并登录" : mode == Mode.Reset ? "确认修改" : "登录";
    SwitchButton.Content = mode == Mode.Login ? "没有账号？注册" : "返回登录";
    NamePanel.Visibility = mode == Mode.Register ? Visibility.Visible : Visibility.Collapsed;
    CodePanel.Visibility = mode == Mode.Login ? Visibility.Collapsed : Visibility.Visible;
    ConfirmPanel.Visibility = mode == Mode.Login ? Visibility.Collapsed : Visibility.Visible;
    PasswordLabel.Text = mode == Mode.Reset ? "新密码" : "密码";
    ForgotButton.Visibility = mode == Mode.Login ? Visibility.Visible : Visibility.Collapsed;
    ErrorText.Text = "";
  }

  private async void SendCode_Click(object sender, RoutedEventArgs e)
  {
    // Login mode needs no SMS code, so the button is ignored there.
    if (_busy || _secondsLeft > 0 || _mode == Mode.Login)
    {
      return;
    }
    ErrorText.Text = "";
    if (!PhoneNumber.TryNormalize(PhoneBox.Text, out var phone))
    {
      ErrorText.Text = "请输入 11 位手机号。";
      return;
    }
    // The button is disabled before the await, so repeated clicks cannot send twice. After a
    // successful send it stays disabled until the countdown ends.
    SendCodeButton.IsEnabled = false;
    try
    {
      await _license.SendCodeAsync(phone, _mode == Mode.Reset ? "reset" : "register");
      _secondsLeft = 60;
      SendCodeButton.Content = $"{_secondsLeft}秒";
      _countdown.Start();
    }
    catch (LicenseException exception)
    {
      ErrorText.Text = exception.Message;
      SendCodeButton.IsEnabled = true;
    }
    catch (Exception exception)
    {
      AppLog.Write(exception);
      ErrorText.Text = "验证码没有发出。";
      SendCodeButton.IsEnabled = true;
    }
  }

  private void CountdownTick(object? sender, EventArgs e)
  {
    // Starting from 60, the sixtieth tick reaches 0, which stops the timer and re-enables the
    // button.
    _secondsLeft--;
    if (_secondsLeft <= 0)
    {
      _countdown.Stop();
      SendCodeButton.Content = "获取验证码";
      SendCodeButton.IsEnabled = true;
    }
    else
    {
      SendCodeButton.Content = $"{_secondsLeft}秒";
    }
  }

  private async void Submit_Click(object sender, RoutedEventArgs e)
  {
    if (_busy)
    {
      return;
    }
    _busy = true;
    SubmitButton.IsEnabled = false;
    ErrorText.Text = "";
    Mouse.OverrideCursor = Cursors.Wait;
    try
    {
      await SubmitAsync();
    }
    catch (LicenseException exception)
    {
      ErrorText.Text = exception.Message;
    }
    catch (Exception exception)
    {
      AppLog.Write(exception);
      ErrorText.Text = "操作没有完成。";
    }
    finally
    {
      _busy = false;
      Mouse.OverrideCursor = null;
      // A successful login closes this window in OpenLicensed, so the button is re-enabled only if
      // the window is still loaded.
      if (IsLoaded)
      {
        SubmitButton.IsEnabled = true;
      }
    }
  }

  private async Task SubmitAsync()
  {
    if (!PhoneNumber.TryNormalize(PhoneBox.Text, out var phone))
    {
      ErrorText.Text = "请输入 11 位手机号。";
      return;
    }
    var password = PasswordBox.Password;
    // The checks run in this order: phone, password confirmation (not in Login mode), length of at
    // least 6, and only then the SMS code for Register or Reset.
    if (_mode != Mode.Login && password != ConfirmBox.Password)
    {
      ErrorText.Text = "两次输入的密码不一致。";
      return;
    }
    if (password.Length < 6)
    {
      ErrorText.Text = "密码至少 6 位。";
      return;
    }
    if (_mode == Mode.Login)
    {
      await SignInAsync(phone, password);
      return;
    }
    var code = CodeBox.Text.Trim();
    // After trimming, the code must be exactly six digits.
    if (code.Length != 6 || code.Any(ch => !char.IsDigit(ch)))
    {
      ErrorText.Text = "请输入 6 位短信验证码。";
      return;
    }
    if (_mode == Mode.Reset)
    {
      await _license.ResetPasswordAsync(phone, password, code);
      // Once the server reset succeeds, the local password is updated too. A DomainException from
      // that local update is ignored.
      Ui.Guard(() =>
      {
        try
        {
          _database.SetPassword(phone, password);
        }
        catch (DomainException)
        {
        }
      });
      PasswordBox.Password = "";
      ConfirmBox.Password = "";
      CodeBox.Text = "";
      ShowMode(Mode.Login);
      MessageBox.Show("密码已修改，请用新密码登录。", "肉牛日粮配方");
      return;
    }
    var name = NameBox.Text.Trim();
    // Allows 2 to 20 characters inclusive. This is checked only after the code passes.
    if (name.Length is < 2 or > 20)
    {
      ErrorText.Text = "用户名需要 2 到 20 个字。";
      return;
    }
    var account = await _license.RegisterAsync(name, phone, password, code);
    // If storing the account locally fails, the window stays open.
    if (!RememberServerLicense(account, password))
    {
      return;
    }
    OpenLicensed(account);
  }

  private async Task SignInAsync(string phone, string password)
  {
    try
    {
      var account = await _license.LoginAsync(phone, password);
      if (!RememberServerLicense(account, password))
      {
        return;
      }
      OpenLicensed(account);
    }
    catch (LicenseException exception) when (exception.SessionEnding)
    {
      _localLicense.Invalidate();
      throw;
    }
    catch (LicenseException exception) when (exception.NetworkUnavailable)
    {
      OpenOffline(phone, password);
    }
  }

  private bool RememberServerLicense(LicenseAccount account, string password)
  {
    // Creates the local user, stores the password just accepted by the server, and syncs the
    // license cache, all in a single guarded call whose result is returned.
    return Ui.Guard(() =>
    {
      _database.EnsureLocalUser(account.Phone);
      _database.SetPassword(account.Phone, password);
      _localLicense.SyncFromServer(account);
    });
  }

  private void OpenOffline(string phone, string password)
  {
    // Offline sign-in needs three things in turn: a matching local password, a cached license for
    // the same normalized phone, and a license that has not expired.
    var user = _database.Login(phone, password);
    var cached = _localLicense.TryRead();
    if (user is null)
    {
      throw new LicenseException("无法连接许可证服务器，且本机账号或密码不正确。", false, false);
    }
    if (cached is null || !PhoneNumber.TryNormalize(cached.Phone, out var savedPhone) || savedPhone != phone)
    {
      throw new LicenseException("无法连接许可证服务器，本机没有该账号的有效许可证。", false, false);
    }
    // The expiry check uses the local clock.
    if (DateTimeOffset.Now >= cached.ValidUntil)
    {
      throw new LicenseException("无法连接许可证服务器。本机许可证已过期，请联网后再登录。", false, false);
    }
    OpenLicensed(cached.ToAccount());
  }

  private void OpenLicensed(LicenseAccount account)
  {
    UserRecord? user = null;
    // `user` is assigned inside the lambda. If the guard returns false, no window is opened.
    if (!Ui.Guard(() => user = _database.EnsureLocalUser(account.Phone)))
    {
      return;
    }
    user!.UserName = account.UserName;
    user.ValidUntil = account.ValidUntil;
    RememberPhone(user.Phone);
    var next = new MainWindow(new AppSession(_database, user));
    // The new window becomes the application's main window before this one closes.
    Application.Current.MainWindow = next;
    next.Show();
    Close();
  }

  /// <summary>
  /// When the database path has no directory part, this resolves to a relative file name.
  /// </summary>
  private string PhoneFile => Path.Combine(Path.GetDirectoryName(_database.FilePath) ?? "", "last-phone.txt");

  private string? ReadLastPhone()
  {
    try
    {
      var file = PhoneFile;
      if (!File.Exists(file))
      {
        return null;
      }
      var text = File.ReadAllText(file).Trim();
      // Only 11 digits starting with '1' are accepted. Any other content or a read error gives
      // null.
      return text.Length == 11 && text[0] == '1' && text.All(char.IsDigit) ? text : null;
    }
    catch
    {
      return null;
    }
  }

  private void RememberPhone(string phone)
  {
    try
    {
      var trimmed = phone.Trim();
      // Uses the same shape check as ReadLastPhone. All errors are swallowed, so sign-in still
      // proceeds.
      if (trimmed.Length != 11 || trimmed[0] != '1' || !trimmed.All(char.IsDigit))
      {
        return;
      }
      var directory = Path.GetDirectoryName(PhoneFile);
      if (!string.IsNullOrEmpty(directory))
      {
        Directory.CreateDirectory(directory);
      }
      File.WriteAllText(PhoneFile, trimmed);
    }
    catch
    {
    }
  }

  private enum Mode
  {
    Login,
    Register,
    Reset
  }
}
