/*
 * Hosts one work page at a time in Host, keeps the farm and formula selectors in step with the
 * shared AppSession, and polls the licence server, which also reports new catalog and app
 * versions. Most actions that leave or reload the open page call FlushCurrent first and stop if
 * the page refuses to save. LockLicense is the one-way exit for expired or ended sessions.
 * _licenseLocked, _licenseChecking and _downloading keep the timer, the Loaded check and the
 * Upgrade button from running overlapping work. _sync marks selector changes made by code, so the
 * selection handlers ignore them.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BeefRation.Core;
using Microsoft.Win32;

namespace BeefRation;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared with every page this window creates; its Changed event refills the selectors.
    /// </summary>
    private readonly AppSession _session;
    private readonly LicenseSettings _licenseSettings = LicenseSettings.Load();
    private readonly LicenseClient _license;
    private readonly LocalLicenseStore _localLicense;
    private readonly UpdateClient _updates;
    /// <summary>
    /// Drives CheckLicenseAsync every two minutes after the first check on Loaded.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _licenseTimer = new();
    /// <summary>
    /// Set only by LockLicense and never cleared; once true, checks, downloads and the closing
    /// flush are all skipped.
    /// </summary>
    private bool _licenseLocked;
    /// <summary>
    /// Stops a timer tick from starting a second check while an earlier awaited check is still
    /// running.
    /// </summary>
    private bool _licenseChecking;
    /// <summary>
    /// Limits the "server unreachable" status to one showing per outage; a successful check resets
    /// it.
    /// </summary>
    private bool _licenseWarned;
    /// <summary>
    /// True while code repopulates or reverts the combo boxes. It starts true so the selection
    /// events fired during construction are ignored.
    /// </summary>
    private bool _sync = true;
    /// <summary>
    /// Last app version announced in the status bar, so each tick does not repeat the same notice.
    /// </summary>
    private string _appNoted = "";
    private bool _downloading;
    private string _offeredVersion = "";
    /// <summary>
    /// Holds a revision whose pending restart was announced, or the negated remote revision whose
    /// download failed. Example: revision 7 fails, so the field becomes -7 and later failures of 7
    /// stay quiet. Once 7 is pending restart, 7 differs from -7 and gets announced once.
    /// </summary>
    private int _catalogNoted;
    private string _page = "formula";

    public MainWindow(AppSession session)
    {
        _session = session;
        _license = new LicenseClient(_licenseSettings);
        _localLicense = LocalLicenseStore.ForDatabase(session.Database);
        _updates = new UpdateClient(_licenseSettings);
        // Must run before LoadFont and ShowUser, which write to named controls.
        InitializeComponent();
        LoadFont();
        ShowUser();
        _licenseTimer.Interval = TimeSpan.FromMinutes(2);
        _licenseTimer.Tick += async (_, _) => await CheckLicenseAsync();
        Loaded += async (_, _) => await CheckLicenseAsync();
        _licenseTimer.Start();
        Closed += (_, _) => _licenseTimer.Stop();
        // Closing by the title-bar button or Alt+F4 saves the open page first, as Exit does; a page
        // that refuses keeps the window open. The licence lock has already flushed.
        Closing += (_, e) => e.Cancel = !_licenseLocked && !FlushCurrent();
        // Subscribed before the first FillSelectors, so later session reloads refresh the
        // selectors and the open page.
        _session.Changed += FillSelectors;
        FillSelectors();
        ShowPage("formula");
        SetStatus("就绪");
    }

    public void SetStatus(string text) => StatusText.Text = text;

    private void LoadFont()
    {
        double size = 13;
        // Parsed with the invariant culture to match how SetFont stores it. A missing or
        // unparsable setting leaves the default 13.
        if (double.TryParse(_session.Database.GetSetting(_session.User.Id, "font-size"), System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out var s))
        {
            size = s;
        }
        // persist is false so loading does not write the setting straight back.
        SetFont(size, persist: false);
    }

    private void FontSmaller_Click(object sender, RoutedEventArgs e) => SetFont(AppFont.Current - 1, persist: true);

    private void FontLarger_Click(object sender, RoutedEventArgs e) => SetFont(AppFont.Current + 1, persist: true);

    private void SetFont(double size, bool persist)
    {
        AppFont.Apply(size);
        // Shows AppFont.Current after Apply rather than the requested size, so the displayed and
        // stored value is whatever Apply settled on.
        FontSizeText.Text = AppFont.Current.ToString("0");
        // The buttons disable at the ends of the 10 to 16 range, so the click handlers step by one
        // only inside it.
        FontSmallerButton.IsEnabled = AppFont.Current > 10;
        FontLargerButton.IsEnabled = AppFont.Current < 16;
        if (persist)
        {
            // Stores the rounded display text, which LoadFont parses back on the next start.
            _session.Database.SetSetting(_session.User.Id, "font-size", FontSizeText.Text);
        }
    }

    private void ShowUser()
    {
        var user = _session.User;
        // The phone is shown alone when the user name is blank or identical to it. A distinct name
        // is shown followed by the phone.
        var name = !string.IsNullOrWhiteSpace(user.UserName) && !string.Equals(user.UserName, user.Phone, StringComparison.Ordinal)
            ? user.UserName + "  " + user.Phone
            : user.Phone;
        if (user.ValidUntil is { } until)
        {
            name += "  有效期至 " + until.ToLocalTime().ToString("yyyy-MM-dd");
        }
        UserText.Text = name;
        UserText.ToolTip = name;
    }

    private async Task CheckLicenseAsync()
    {
        if (_licenseLocked || _licenseChecking)
        {
            return;
        }
        // The cached expiry is checked before any network call, so an expired account locks even
        // when the server cannot be reached.
        if (_session.User.ValidUntil is { } local)
        {
            if (DateTimeOffset.Now >= local)
            {
                LockLicense("使用期限已到，请联系管理员延期。");
                return;
            }
        }
        _licenseChecking = true;
        try
        {
            // A successful answer overwrites the local licence record and the in-memory user, so
            // the next offline start uses the server's expiry.
            var (account, versions) = await _license.CheckAsync(_session.User.Phone);
            _localLicense.SyncFromServer(account);
            _session.User.UserName = account.UserName;
            _session.User.ValidUntil = account.ValidUntil;
            ShowUser();
            _licenseWarned = false;
            if (DateTimeOffset.Now >= account.ValidUntil)
            {
                LockLicense("使用期限已到，请联系管理员延期。");
                return;
            }
            await OfferUpdatesAsync(versions);
        }
        catch (LicenseException ex) when (ex.SessionEnding)
        {
            _localLicense.Invalidate();
            LockLicense(ex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
            if (!_licenseWarned)
            {
                _licenseWarned = true;
                SetStatus("暂时无法连接许可证服务器，仍按上次的有效期。");
            }
        }
        finally
        {
            _licenseChecking = false;
        }
    }

    private async Task OfferUpdatesAsync(RemoteVersions versions)
    {
        if (_downloading || _licenseLocked)
        {
            return;
        }
        string? catalogText = null;
        var state = FeedCatalogFile.ReadState(null);
        // A newer catalog is fetched only when none is already waiting for a restart. Example:
        // local revision 5, remote revision 6, nothing pending, so the download starts.
        if (!state.PendingRestart && versions.CatalogRevision > state.Revision)
        {
            try
            {
                SetStatus("正在下载原料库…");
                await _updates.DownloadCatalogAsync(_session.User.Phone);
                // Read again so the pending-restart state left by the download is seen by the
                // notice below.
                state = FeedCatalogFile.ReadState(null);
            }
            catch (LicenseException lex) when (lex.SessionEnding)
            {
                _localLicense.Invalidate();
                LockLicense(lex.Message);
                return;
            }
            catch (Exception ex)
            {
                AppLog.Write(ex);
                // A failure is announced once per remote revision by storing it negated in
                // _catalogNoted.
                if (_catalogNoted != -versions.CatalogRevision)
                {
                    _catalogNoted = -versions.CatalogRevision;
                    catalogText = "原料库下载没有完成，仍使用本机这一版。";
                }
            }
        }
        if (state.PendingRestart && _catalogNoted != state.Revision)
        {
            _catalogNoted = state.Revision;
            catalogText = $"已下载原料库第 {state.Revision} 版，重启后生效。";
        }

        // required needs newer. Example: build 1.2, offered 1.4, minimum 1.3 gives required. If
        // 1.4 were not newer than the build, neither the minimum nor the server flag would force
        // anything.
        var newer = ReleaseVersion.IsNewer(versions.AppVersion, AppBuild.Current);
        var mandatory = ReleaseVersion.IsNewer(versions.AppMinVersion, AppBuild.Current);
        var required = newer && (versions.AppMandatory || mandatory);
        string? appText = null;
        if (newer)
        {
            UpdateButton.Visibility = Visibility.Visible;
            _offeredVersion = versions.AppVersion;
            if (_appNoted != versions.AppVersion)
            {
                _appNoted = versions.AppVersion;
                appText = required ? "需要升级到 " + versions.AppVersion + "。" : "有新版本 " + versions.AppVersion + "，可点“升级”。";
            }
        }
        else
        {
            UpdateButton.Visibility = Visibility.Collapsed;
        }
        if (catalogText != null || appText != null)
        {
            // Concatenating a null string with a non-null one yields just the non-null text, so
            // one or both notices fit in a single status line.
            SetStatus(catalogText + appText);
        }
        if (required)
        {
            // Mandatory updates go straight to the confirm-or-quit dialog instead of waiting for a
            // click.
            await DownloadAndInstallAsync(required: true);
        }
    }

    private async void Upgrade_Click(object sender, RoutedEventArgs e) => await DownloadAndInstallAsync(required: false);

    private async Task DownloadAndInstallAsync(bool required)
    {
        if (_downloading || _licenseLocked)
        {
            return;
        }
        if (required)
        {
            // A mandatory update offers only install or quit; Cancel shuts the application down.
            var answer = System.Windows.MessageBox.Show(
                $"当前版本 {AppBuild.Current} 需要安装 {_offeredVersion} 后才能继续使用。",
                "肉牛日粮配方", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (answer != MessageBoxResult.OK)
            {
                System.Windows.Application.Current.Shutdown();
                return;
            }
        }
        // Guards against a second download from the button or a later timer tick while this one is
        // awaited.
        _downloading = true;
        UpdateButton.IsEnabled = false;
        try
        {
            SetStatus("正在下载安装包…");
            // Progress is created on the UI thread, so each callback is posted back to it and may
            // update StatusText.
            var progress = new Progress<double>(percent => SetStatus($"正在下载安装包 {percent:0}%"));
            var installer = await _updates.DownloadAppAsync(_session.User.Phone, progress);
            // The open page is saved before the installer starts; a page that refuses keeps the app
            // running so its edits are not lost to the shutdown.
            if (!FlushCurrent())
            {
                return;
            }
            SetStatus("安装包已校验，正在启动安装…");
            // UseShellExecute lets the shell open the downloaded installer file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(installer) { UseShellExecute = true });
            System.Windows.Application.Current.Shutdown();
        }
        catch (LicenseException lex) when (lex.SessionEnding)
        {
            _localLicense.Invalidate();
            LockLicense(lex.Message);
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
            SetStatus(ex.Message);
            if (required)
            {
                System.Windows.MessageBox.Show(ex.Message, "肉牛日粮配方", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        finally
        {
            // Also runs on the early return when the page refuses to save, so the button comes
            // back.
            _downloading = false;
            UpdateButton.IsEnabled = true;
        }
    }

    private void LockLicense(string message)
    {
        // Repeated calls from overlapping failures show one message and one shutdown.
        if (_licenseLocked)
        {
            return;
        }
        _licenseLocked = true;
        _licenseTimer.Stop();
        // A save failure here is logged and ignored, so the lock always reaches the message and
        // shutdown. The Closing handler skips flushing once _licenseLocked is set.
        try
        {
            if (Host.Content is IScreen open)
            {
                open.Flush();
            }
        }
        catch (Exception ex)
        {
            AppLog.Write(ex);
        }
        System.Windows.MessageBox.Show(message, "肉牛日粮配方", MessageBoxButton.OK, MessageBoxImage.Warning);
        System.Windows.Application.Current.Shutdown();
    }

    public void ShowFormulaPage() => ShowPage("formula");

    private void FillSelectors()
    {
        _sync = true;
        // Clearing ItemsSource first makes the ComboBox rebuild its items even when the session
        // hands back the same collection instance.
        FarmBox.ItemsSource = null;
        FarmBox.ItemsSource = _session.Farms;
        FarmBox.SelectedItem = _session.Farm;
        FormulaBox.ItemsSource = null;
        FormulaBox.ItemsSource = _session.Formulas;
        FormulaBox.SelectedItem = _session.Formula;
        NewFormulaButton.IsEnabled = _session.Farm != null;
        NewFormulaButton.ToolTip = _session.Farm == null ? "请先新建农场。" : null;
        _sync = false;
        // The open page re-reads the session after a farm or formula change.
        if (Host.Content is IScreen screen)
        {
            screen.Refresh();
        }
    }

    /// <summary>
    /// True when no page is open or the open page accepts its pending edits.
    /// </summary>
    private bool FlushCurrent() => Host.Content is not IScreen screen || screen.Flush();

    private void FarmBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes made by code, non-farm items, and a reselection of the already current
        // farm.
        if (_sync || FarmBox.SelectedItem is not FarmRecord farm || farm.Id == _session.Farm?.Id)
        {
            return;
        }
        if (!FlushCurrent())
        {
            // Reverts the visible selection under _sync so the revert does not re-enter this
            // handler.
            _sync = true; FarmBox.SelectedItem = _session.Farm; _sync = false; return;
        }
        _session.SelectFarm(farm.Id);
    }

    private void FormulaBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_sync || FormulaBox.SelectedItem is not FormulaRecord formula || formula.Id == _session.Formula?.Id)
        {
            return;
        }
        if (!FlushCurrent())
        {
            _sync = true; FormulaBox.SelectedItem = _session.Formula; _sync = false; return;
        }
        _session.SelectFormula(formula.Id);
    }

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // The page key comes from the button's Tag, the same strings ShowPage switches on.
        if (sender is not Button { Tag: string page })
        {
            return;
        }
        if (!FlushCurrent())
        {
            return;
        }
        ShowPage(page);
    }

    private void ShowPage(string tag)
    {
        _page = tag;
        Highlight(tag);
        // Every call builds a fresh view from the session. Any unknown tag, including "animal",
        // falls through to AnimalView.
        IScreen next = tag switch
        {
            "formula" => new FormulaView(_session),
            "batch" => new BatchView(_session),
            "premix" => new PremixView(_session),
            "library" => new LibraryView(_session),
            _ => new AnimalView(_session),
        };
        Host.Content = next;
        next.Refresh();
    }

    private void Highlight(string tag)
    {
        foreach (var button in new[] { NavAnimal, NavFormula, NavBatch, NavPremix, NavLibrary })
        {
            // Assumes every navigation button's Tag is a string; the cast throws otherwise.
            var active = (string)button.Tag == tag;
            button.Background = active ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3E6D0")) : Brushes.Transparent;
            button.BorderBrush = active ? (Brush)FindResource("BrassBrush") : Brushes.Transparent;
        }
    }

    private void NewFarm_Click(object sender, RoutedEventArgs e)
    {
        if (!FlushCurrent())
        {
            return;
        }
        var name = Ui.Ask(this, "新建农场", "农场名称");
        if (name == null)
        {
            return;
        }
        // The id is captured by the lambda; when Guard reports failure nothing is reloaded.
        long id = 0;
        if (!Ui.Guard(() => id = _session.Database.CreateFarm(_session.User.Id, name, "")))
        {
            return;
        }
        // Reloads farms with the new one selected and no formula preselected.
        _session.LoadFarms(id, null);
        SetStatus("已新建农场");
    }

    private void EditFarm_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Farm == null)
        {
            System.Windows.MessageBox.Show("请先新建农场。", "肉牛日粮配方");
            return;
        }
        if (!FlushCurrent())
        {
            return;
        }
        var farm = _session.Farm;
        // EditFarm changes the session's farm object in place, and those fields are what
        // UpdateFarm saves.
        if (!Ui.EditFarm(this, farm))
        {
            return;
        }
        if (!Ui.Guard(() => _session.Database.UpdateFarm(_session.User.Id, farm.Id, farm.Name, farm.Notes)))
        {
            return;
        }
        // Keeps both the farm and the formula selection after the reload.
        _session.LoadFarms(farm.Id, _session.Formula?.Id);
        SetStatus("已保存农场");
    }

    private void DeleteFarm_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Farm == null)
        {
            return;
        }
        if (!Ui.Confirm($"删除农场“{_session.Farm.Name}”及其全部日粮配方？精补料库会保留。"))
        {
            return;
        }
        var id = _session.Farm.Id;
        if (!Ui.Guard(() => _session.Database.DeleteFarm(_session.User.Id, id)))
        {
            return;
        }
        // No farm or formula id is passed, so the session chooses the selection itself after the
        // deletion.
        _session.LoadFarms(null, null);
        SetStatus("已删除农场");
    }

    private void NewFormula_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Farm == null)
        {
            System.Windows.MessageBox.Show("请先新建农场。", "肉牛日粮配方");
            return;
        }
        if (!FlushCurrent())
        {
            return;
        }
        var name = Ui.Ask(this, "新建配方", "配方名称");
        if (name == null)
        {
            return;
        }
        long id = 0;
        if (!Ui.Guard(() => id = _session.Database.CreateFormula(_session.Farm.Id, name)))
        {
            return;
        }
        // The reload comes first so the new id exists in the list when SelectFormula looks it up.
        _session.ReloadFormulasKeepingSelection();
        _session.SelectFormula(id);
        // A new formula goes straight to the animal parameters page, as the status message asks.
        if (_page != "animal")
        {
            ShowPage("animal");
        }
        SetStatus("已新建配方，请填写动物参数");
    }

    private void CopyFormula_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Formula == null)
        {
            return;
        }
        if (!FlushCurrent())
        {
            return;
        }
        // Reads the stored formula rather than the session copy, so the copy starts from saved
        // data.
        var source = _session.Database.GetFormula(_session.Formula.Id);
        if (source == null)
        {
            return;
        }
        var name = Ui.Ask(this, "复制配方", "配方名称", source.Name + "复本");
        if (name == null)
        {
            return;
        }
        // Name length and duplicates are checked before the animal dialog. The match is
        // case-insensitive within the source farm, so "Ration A" blocks "ration a".
        if (name.Length > 40)
        {
            System.Windows.MessageBox.Show("名称不能超过 40 个字。", "肉牛日粮配方");
            return;
        }
        if (_session.Database.GetFormulas(source.FarmId).Any(f => f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show("同名配方已存在。", "肉牛日粮配方");
            return;
        }
        // The user may adjust the animal parameters for the copy; cancelling abandons it.
        if (!AnimalView.Prompt(this, _session, source.ToAnimal(), out var animal))
        {
            return;
        }
        long id = 0;
        if (!Ui.Guard(() => id = _session.Database.CopyFormula(source.Id, name, animal)))
        {
            return;
        }
        _session.ReloadFormulasKeepingSelection();
        _session.SelectFormula(id);
        SetStatus("已复制配方，原料仍使用原来的原料");
    }

    private void RenameFormula_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Formula == null)
        {
            return;
        }
        if (!FlushCurrent())
        {
            return;
        }
        var formula = _session.Database.GetFormula(_session.Formula.Id);
        if (formula == null)
        {
            return;
        }
        var name = Ui.Ask(this, "重命名配方", "配方名称", formula.Name);
        if (name == null)
        {
            return;
        }
        // The edited record is saved whole, then the list is reloaded and the formula reselected.
        formula.Name = name;
        if (!Ui.Guard(() => _session.Database.SaveFormula(formula)))
        {
            return;
        }
        _session.ReloadFormulasKeepingSelection();
        _session.SelectFormula(formula.Id);
        SetStatus("已重命名配方");
    }

    private void DeleteFormula_Click(object sender, RoutedEventArgs e)
    {
        if (_session.Formula == null)
        {
            return;
        }
        if (!Ui.Confirm($"删除配方“{_session.Formula.Name}”？"))
        {
            return;
        }
        var id = _session.Formula.Id;
        if (!Ui.Guard(() => _session.Database.DeleteFormula(id)))
        {
            return;
        }
        _session.ReloadFormulasKeepingSelection();
        SetStatus("已删除配方");
    }

    private void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (!FlushCurrent())
        {
            return;
        }
        var dialog = new SaveFileDialog
        {
            Title = "备份农场和配方",
            Filter = "配方备份 (*.beefbak)|*.beefbak",
            FileName = $"配方备份-{DateTime.Now:yyyyMMdd}.beefbak",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        // null! only silences the compiler; summary is read only after Guard confirms the lambda
        // ran.
        BackupSummary summary = null!;
        if (!Ui.Guard(() => summary = _session.Database.BackupFarmsAndFormulas(_session.User.Id, _session.User.Phone, dialog.FileName)))
        {
            return;
        }
        SetStatus("已备份农场和配方");
        System.Windows.MessageBox.Show(
            $"已保存备份，包含 {summary.Farms} 个农场、{summary.Formulas} 个配方。\n{dialog.FileName}",
            "肉牛日粮配方");
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!FlushCurrent())
        {
            return;
        }
        var dialog = new OpenFileDialog
        {
            Title = "从备份恢复",
            Filter = "配方备份 (*.beefbak)|*.beefbak"
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }
        BackupSummary summary = null!;
        // The backup's summary is read before anything is replaced, so counts and the source phone
        // can be shown in the confirmation.
        if (!Ui.Guard(() => summary = _session.Database.ReadBackupSummary(dialog.FileName)))
        {
            return;
        }
        var from = "";
        // A backup made under another phone number gets an explicit warning that it will land in
        // the current account.
        if (!string.IsNullOrWhiteSpace(summary.Phone) && !string.Equals(summary.Phone, _session.User.Phone, StringComparison.Ordinal))
        {
            from = "这份备份来自 " + summary.Phone + "，会恢复到当前账号。";
        }
        else if (!string.IsNullOrWhiteSpace(summary.Phone))
        {
            from = "备份来自 " + summary.Phone + "。";
        }
        if (!Ui.Confirm(
            $"{from}恢复后，当前账号的农场、日粮配方、精补料和自建原料会被这份备份替换。备份里有 {summary.Farms} 个农场、{summary.Formulas} 个配方。基础原料库会保留。"))
        {
            return;
        }
        if (!Ui.Guard(() => _session.Database.RestoreFarmsAndFormulas(_session.User.Id, dialog.FileName)))
        {
            return;
        }
        // Reloading farms rebuilds the selectors, then ShowPage recreates the current page from
        // the restored data.
        _session.LoadFarms(null, null);
        ShowPage(_page);
        SetStatus("已从备份恢复");
    }

    private void Help_Click(object sender, RoutedEventArgs e)
    {
        var help = new HelpWindow(_session.Database.FilePath) { Owner = this };
        help.ShowDialog();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // A page that refuses to save keeps the application open, matching the Closing handler.
        if (!FlushCurrent())
        {
            return;
        }
        System.Windows.Application.Current.Shutdown();
    }
}
