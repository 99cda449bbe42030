/*
 * Main window of a WPF tool that scans installed programs, lets the user search, filter and check
 * them, shows the settings found for each one, backs them up and restores from a chosen backup
 * file. On load, the scan fills an observable collection behind a filtered collection view, and
 * icons, MSI details and winget matches then arrive from background tasks while the list is
 * already visible. Settings are loaded lazily by EnsureSettingsAsync, which both the detail panel
 * and the backup loop call. The shared _busy flag decides whether a backup click starts work or
 * cancels the running backup, and language changes re-translate every text the code sets itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using AppRescate.Models;
using AppRescate.Services;
using Microsoft.Win32;

namespace AppRescate;

public partial class MainWindow : Window
{
    private const string SupportUrl = "https://ko-fi.com/example-support";

    // Carousel of promoted links, keyed by localized text.
    private static readonly (string Key, string Url)[] Promos =
    {
        ("Promo1", "https://converter.example"),
        ("Promo2", "https://play.google.com/store/apps/details?id=com.example.promo2"),
        ("Promo3", "https://play.google.com/store/apps/details?id=com.example.promo3"),
        ("Promo4", "https://lookup.example"),
        ("Promo5", "https://promo5.example"),
        ("Promo6", "https://vendor.example"),
    };

    /// <summary>
    /// Backing list of every scanned app; totals, tier counts and the checked-app lookup use it
    /// directly, so they ignore the current search and filter.
    /// </summary>
    private readonly ObservableCollection<InstalledApp> _apps = new();
    /// <summary>
    /// Stays null until the scan finishes, and several handlers treat null as "still loading":
    /// OnLanguageChanged keeps the loading text translated and UpdateCounts returns early.
    /// </summary>
    private ICollectionView? _view;
    /// <summary>
    /// A new source is made for each backup run, and it is cancelled when a backup click arrives
    /// while that run is still going.
    /// </summary>
    private CancellationTokenSource? _backupCts;
    /// <summary>
    /// Set for the whole of RunBackupAsync up to its finally block. While it is set,
    /// ShowSettingsState leaves the single-app button alone because it is acting as Cancel, and the
    /// selected-apps button stays disabled.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Index into Promos. The carousel timer advances it, and Promo_Click and OnLanguageChanged
    /// read it; its default of 0 is already a valid index before StartPromos runs.
    /// </summary>
    private int _promo;

    public MainWindow()
    {
        InitializeComponent();
        LanguageBox.ItemsSource = Loc.Languages;
        LanguageBox.SelectedItem = Loc.I.Current;
        ApplyLanguageLayout();
        // Subscribing after the first layout pass means only later language switches run
        // OnLanguageChanged.
        Loc.I.LanguageChanged += OnLanguageChanged;
    }

    private void LanguageBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LanguageBox.SelectedItem is LangInfo lang)
        {
            Loc.I.SetLanguage(lang.Code);
        }
    }

    private void OnLanguageChanged()
    {
        ApplyLanguageLayout();
        foreach (InstalledApp app in _apps)
        {
            app.RefreshTexts();
        }

        // The promo text is set from code rather than bound, so it has to be translated again by
        // hand.
        PromoText.Text = Loc.T(Promos[_promo].Key);
        if (_view is null)
        {
            LoadingText.Text = Loc.T("LoadingScan");
        }

        UpdateCounts();
        UpdateSelectedButton();
        // The settings state and button text of the app in the detail panel are rebuilt so they
        // appear in the new language.
        if (DetailPanel.DataContext is InstalledApp current)
        {
            ShowSettingsState(current);
        }
    }

    private void ApplyLanguageLayout()
    {
        LangInfo lang = Loc.I.Current;
        // For example, if lang.Fonts is "X", the family becomes "Segoe UI Variable Text, Segoe UI,
        // X"; an empty Fonts leaves only the two Segoe entries.
        FontFamily = new FontFamily("Segoe UI Variable Text, Segoe UI" + (lang.Fonts.Length > 0 ? ", " + lang.Fonts : ""));
        Language = System.Windows.Markup.XmlLanguage.GetLanguage(lang.Code);
        FlowDirection = lang.Rtl ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The carousel starts before the scan, so it rotates while the list is still loading.
        StartPromos();

        // The registry scan runs off the UI thread. Icons then load a few at a time instead of all at once.
        var apps = await Task.Run(AppScanner.Scan);
        foreach (InstalledApp app in apps)
        {
            _apps.Add(app);
        }

        // The view is created only after every app has been added, so the filter is first applied
        // to the complete list.
        _view = CollectionViewSource.GetDefaultView(_apps);
        _view.Filter = FilterApp;
        AppList.ItemsSource = _view;
        LoadingPanel.Visibility = Visibility.Collapsed;
        UpdateCounts();

        // Icon loading is started but not awaited, so it fills in on its own schedule. The MSI and
        // winget work is awaited so that the refresh and counts below run once their results are
        // on the apps.
        LoadIconsAsync(apps);
        var msi = InspectMsisAsync(apps);
        var winget = MatchWingetAsync(apps);
        await Task.WhenAll(msi, winget);
        // The view does not re-filter when item properties change, so Refresh runs FilterApp again
        // over every app.
        _view.Refresh();
        UpdateCounts();
    }

    private async Task LoadIconsAsync(List<InstalledApp> apps)
    {
        // Icons are loaded in chunks of eight on a pool thread; 20 apps give chunks of 8, 8 and 4.
        // Each await resumes on the UI thread, so Icon is assigned there.
        foreach (InstalledApp[] chunk in apps.Chunk(8))
        {
            var results = await Task.Run(() => chunk.Select(a => (a, icon: IconService.Load(a))).ToList());
            foreach ((InstalledApp app, ImageSource? icon) in results)
            {
                app.Icon = icon;
            }
        }
    }

    private async Task InspectMsisAsync(List<InstalledApp> apps)
    {
        // MSI packages are inspected four at a time.
        var msiApps = apps.Where(a => a.IsMsi).ToList();
        // PLINQ inspects at most four packages at once, and results are written back to the apps
        // only after the await, on the UI thread.
        var results = await Task.Run(() =>
            msiApps.AsParallel().WithDegreeOfParallelism(4)
                .Select(a => (a, pkg: SafeInspect(a.ProductCode))).ToList());
        foreach ((InstalledApp app, MsiPackageInfo? pkg) in results)
        {
            app.Msi = pkg;
        }
    }

    /// <summary>
    /// If one package fails to inspect, that app gets null instead of the exception aborting the
    /// whole parallel query and leaving every app without package info.
    /// </summary>
    private static MsiPackageInfo? SafeInspect(string productCode)
    {
        try
        {
            return MsiInspector.Inspect(productCode);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private async Task MatchWingetAsync(List<InstalledApp> apps)
    {
        LoadingText.Text = Loc.T("LoadingWinget");
        // The installed winget list is fetched once and then matched against each app locally.
        List<WingetEntry> installed = await WingetService.ListInstalledAsync();
        foreach (InstalledApp app in apps)
        {
            WingetEntry? entry = WingetService.Match(app.Name, app.Version, installed);
            // Only apps that match get WingetVersion and WingetId written; the others keep their
            // current values.
            if (entry is not null)
            {
                app.WingetVersion = entry.Version;
                app.WingetId = entry.Id;
            }
        }
    }

    // --- filtering -----------------------------------------------------------

    private bool FilterApp(object o)
    {
        // The search runs first, then the first checked tier filter in the order Original, Winget,
        // Data decides the result. If none of those is checked, every app that passes the search
        // is shown.
        if (o is not InstalledApp app)
        {
            return false;
        }

        // Trimming means a query of only spaces shows everything. A query of "ado" keeps an app
        // whose name or publisher contains "Ado" in any case.
        string q = SearchBox.Text.Trim();
        if (q.Length > 0 &&
            app.Name.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0 &&
            app.Publisher.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) < 0)
        {
            return false;
        }

        if (FilterOriginal.IsChecked == true)
        {
            return app.Tier == RescueTier.OriginalInstaller;
        }

        if (FilterWinget.IsChecked == true)
        {
            return app.Tier == RescueTier.Winget;
        }

        if (FilterData.IsChecked == true)
        {
            return app.Tier == RescueTier.SettingsOnly;
        }

        return true;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchHint.Visibility = SearchBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _view?.Refresh();
        UpdateCounts();
    }

    private void Filter_Changed(object sender, RoutedEventArgs e)
    {
        // Checked events can fire while the window is still being built, so this returns early
        // until the window has loaded.
        if (!IsLoaded)
        {
            return;
        }

        _view?.Refresh();
        UpdateCounts();
    }

    private void UpdateCounts()
    {
        if (_view is null)
        {
            return;
        }

        // The shown count comes from the filtered view, while the three tier counts are taken over
        // all apps. This lets each filter label show its full size whatever the search.
        int shown = _view.Cast<object>().Count();
        int original = _apps.Count(a => a.Tier == RescueTier.OriginalInstaller);
        int winget = _apps.Count(a => a.Tier == RescueTier.Winget);
        int data = _apps.Count(a => a.Tier == RescueTier.SettingsOnly);

        CountText.Text = Loc.T("CountText", shown, _apps.Count);
        FilterOriginal.Content = $"{Loc.T("TierShortOriginal")} ({original})";
        FilterWinget.Content = $"{Loc.T("TierShortWinget")} ({winget})";
        FilterData.Content = $"{Loc.T("TierShortData")} ({data})";
        UpdateSelectedButton();
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        if (_view is null)
        {
            return;
        }

        bool on = SelectAllBox.IsChecked == true;
        // Only apps that pass the current filter are changed. Hidden apps keep their checked state
        // and still count in UpdateSelectedButton, because it counts over _apps.
        foreach (InstalledApp app in _view.Cast<InstalledApp>())
        {
            app.IsChecked = on;
        }

        UpdateSelectedButton();
    }

    private void AppCheck_Click(object sender, RoutedEventArgs e)
    {
        UpdateSelectedButton();
    }

    private void UpdateSelectedButton()
    {
        int n = _apps.Count(a => a.IsChecked);
        // The selected-apps button stays disabled during a backup, which leaves the single-app
        // button, now labelled Cancel, as the only way to reach RunBackupAsync while _busy is set.
        BackupSelectedButton.IsEnabled = n > 0 && !_busy;
        BackupSelectedText.Text = n > 0 ? Loc.T("BtnBackupSelectedN", n) : Loc.T("BtnBackupSelected");
    }

    // --- detail panel --------------------------------------------------------

    private async void AppList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (AppList.SelectedItem is not InstalledApp app)
        {
            DetailPanel.Visibility = Visibility.Collapsed;
            EmptyDetail.Visibility = Visibility.Visible;
            return;
        }

        DetailPanel.DataContext = app;
        DetailPanel.Visibility = Visibility.Visible;
        EmptyDetail.Visibility = Visibility.Collapsed;

        // Another app may be selected while settings load, so the panel is updated only if it
        // still shows this app; otherwise a slow load would overwrite the newer app's state.
        await EnsureSettingsAsync(app);
        if (DetailPanel.DataContext == app)
        {
            ShowSettingsState(app);
        }
    }

    private void ShowSettingsState(InstalledApp app)
    {
        SettingsLoading.Visibility = app.SettingsLoaded ? Visibility.Collapsed : Visibility.Visible;
        SettingsNone.Visibility = app.SettingsLoaded && app.Settings.Count == 0 ? Visibility.Visible : Visibility.Collapsed;

        // During a backup the single-app button is the Cancel button, so its text and enabled
        // state are left unchanged.
        if (_busy)
        {
            return;
        }

        bool any = app.HasSomethingToBackup;
        BackupOneButton.IsEnabled = any;
        BackupOneText.Text = any ? Loc.T("BtnBackupOne") : Loc.T("BtnNothing");
    }

    // Settings are found off the UI thread, and folder sizes are found one at a time afterwards so the
    // totals appear as each becomes known instead of all at once at the end.
    private async Task EnsureSettingsAsync(InstalledApp app)
    {
        // Settings are loaded only once per app, and later calls, including those from the backup
        // loop, return straight away.
        if (app.SettingsLoaded)
        {
            return;
        }

        // SettingsLoaded is still false here, so this call shows the loading indicator.
        ShowSettingsState(app);
        List<SettingsItem> items = await Task.Run(() => SettingsLocator.Find(app));
        app.Settings.Clear();
        foreach (SettingsItem item in items)
        {
            app.Settings.Add(item);
        }

        // The flag is set before sizes are measured, so the list appears at once and each folder's
        // size fills in afterwards.
        app.SettingsLoaded = true;

        foreach (SettingsItem folder in items.Where(i => i.Kind == SettingsKind.Folder))
        {
            folder.SizeBytes = await Task.Run(() => SettingsLocator.FolderSize(folder.Path));
        }
    }

    private void Website_Click(object sender, RoutedEventArgs e)
    {
        if (DetailPanel.DataContext is InstalledApp app && !string.IsNullOrEmpty(app.Website))
        {
            OpenUrl(app.Website);
        }
    }

    // --- backup --------------------------------------------------------------

    private async void BackupOne_Click(object sender, RoutedEventArgs e)
    {
        if (DetailPanel.DataContext is InstalledApp app)
        {
            await RunBackupAsync(new[] { app });
        }
    }

    private async void BackupSelected_Click(object sender, RoutedEventArgs e)
    {
        var picked = _apps.Where(a => a.IsChecked).ToList();
        if (picked.Count > 0)
        {
            await RunBackupAsync(picked);
        }
    }

    private async Task RunBackupAsync(IReadOnlyList<InstalledApp> apps)
    {
        if (_busy)
        {
            // A second click during a run cancels it through the token passed to BackupService,
            // and it never starts a second run.
            _backupCts?.Cancel();
            return;
        }

        _busy = true;
        _backupCts = new CancellationTokenSource();
        string dest = AppConfig.BackupFolder;

        var done = new List<string>();
        var failed = new List<string>();

        // Selecting the first app when nothing is selected fills the detail panel through
        // AppList_SelectionChanged.
        if (AppList.SelectedItem is null && apps.Count > 0)
        {
            AppList.SelectedItem = apps[0];
        }

        ProgressPanel.Visibility = Visibility.Visible;
        BackupOneText.Text = Loc.T("BtnCancel");
        // The button may have been disabled for an app with nothing to back up; as Cancel it must
        // be clickable.
        BackupOneButton.IsEnabled = true;
        UpdateSelectedButton();

        try
        {
            for (int i = 0; i < apps.Count; i++)
            {
                InstalledApp app = apps[i];
                // With three apps and the second named Foo, the prefix is "[2/3] Foo: "; a single
                // app gets no prefix.
                string prefix = apps.Count > 1 ? $"[{i + 1}/{apps.Count}] {app.Name}: " : "";
                // Progress<T> captures the UI context when it is created here, so its callback
                // updates ProgressText on the UI thread.
                var progress = new Progress<string>(m => ProgressText.Text = prefix + m);
                try
                {
                    ((IProgress<string>)progress).Report(Loc.T("ProgSettings"));
                    await EnsureSettingsAsync(app);
                    if (!app.HasSomethingToBackup)
                    {
                        failed.Add(Loc.T("FailNothing", app.Name));
                        continue;
                    }

                    string file = await BackupService.BackupAsync(app, dest, progress, _backupCts.Token);
                    done.Add(file);
                }
                catch (OperationCanceledException)
                {
                    // Cancelling stops the remaining apps, but files already created stay in done
                    // and are still reported below.
                    break;
                }
                catch (Exception ex)
                {
                    // Any other failure is recorded for that app and the loop moves on to the next
                    // one.
                    failed.Add($"{app.Name}: {ex.Message}");
                }
            }
        }
        finally
        {
            // The finally block restores the buttons and panel whether the loop ends normally or
            // by cancellation.
            _busy = false;
            ProgressPanel.Visibility = Visibility.Collapsed;
            BackupOneText.Text = Loc.T("BtnBackupOne");
            if (DetailPanel.DataContext is InstalledApp current)
            {
                ShowSettingsState(current);
            }

            UpdateSelectedButton();
        }

        string message = done.Count == 0
            ? Loc.T("MsgNoneCreated")
            : Loc.T("MsgCreated", done.Count, dest);
        if (failed.Count > 0)
        {
            message += "\n\n" + Loc.T("MsgFailed") + "\n• " + string.Join("\n• ", failed);
        }

        // AskDialog returns the index of the button pressed, so 0 is Open folder when any backup
        // was created.
        int choice = done.Count > 0
            ? AskDialog.Show(this, "AppRescate", message, Loc.T("BtnOpenFolder"), Loc.T("BtnClose"))
            : AskDialog.Show(this, "AppRescate", message, Loc.T("BtnClose"));
        if (done.Count > 0 && choice == 0)
        {
            // The /select switch opens the folder with the last created backup file highlighted.
            Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + done[^1] + "\"")
            {
                UseShellExecute = true
            });
        }
    }

    // --- restore -------------------------------------------------------------

    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = Loc.T("DlgPickTitle"),
            Filter = Loc.T("DlgPickFilter"),
            InitialDirectory = Directory.Exists(AppConfig.BackupFolder) ? AppConfig.BackupFolder : ""
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        BackupSummary summary;
        try
        {
            summary = RestoreService.ReadSummary(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "AppRescate", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        // MSI or bundle installers restore through the original installer; otherwise a winget id
        // means winget is used, and with neither the restore is manual.
        string how = summary.InstallerType is "msi" or "bundle"
            ? Loc.T("RestoreHowOriginal")
            : !string.IsNullOrEmpty(summary.WingetId)
                ? Loc.T("RestoreHowWinget", summary.WingetId)
                : Loc.T("RestoreHowManual");
        string message =
            $"{summary.AppName} {summary.Version}\n{summary.Publisher}\n{Loc.T("RestoreBackupOf", summary.CreatedAt, summary.CreatedOn)}\n\n" +
            $"{Loc.T("RestoreProgram", how)}\n" +
            $"{Loc.T("RestoreData", summary.Folders, summary.RegistryKeys)}";

        int choice = AskDialog.Show(this, Loc.T("RestoreTitle"), message,
            Loc.T("BtnInstallAndRestore"), Loc.T("BtnDataOnly"), Loc.T("BtnCancel"));
        // Index 2 is Cancel, and a negative value is handled the same way.
        if (choice is < 0 or 2)
        {
            return;
        }

        try
        {
            // Index 1 is the data-only button; index 0 installs the program and restores its data.
            await RestoreService.LaunchAsync(dialog.FileName, dataOnly: choice == 1);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "AppRescate", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void OpenBackups_Click(object sender, RoutedEventArgs e)
    {
        // Creating the folder first gives Explorer something to open on first use, and it does
        // nothing if the folder already exists.
        Directory.CreateDirectory(AppConfig.BackupFolder);
        Process.Start(new ProcessStartInfo("explorer.exe", "\"" + AppConfig.BackupFolder + "\"")
        {
            UseShellExecute = true
        });
    }

    // --- carousel ------------------------------------------------------------

    private void StartPromos()
    {
        // The carousel starts at a random promo and advances every nine seconds, wrapping around;
        // with six promos, index 5 is followed by 0.
        _promo = Random.Shared.Next(Promos.Length);
        PromoText.Text = Loc.T(Promos[_promo].Key);
        // A DispatcherTimer raises Tick on the UI thread, so PromoText can be set directly.
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(9) };
        timer.Tick += (_, _) =>
        {
            _promo = (_promo + 1) % Promos.Length;
            PromoText.Text = Loc.T(Promos[_promo].Key);
        };
        timer.Start();
    }

    private void Promo_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(Promos[_promo].Url);
    }

    private void Support_Click(object sender, RoutedEventArgs e)
    {
        OpenUrl(SupportUrl);
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute must be true for a URL to open in the default handler, because .NET
            // otherwise tries to run it as an executable.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // Nothing could open the link; there is nothing more to do here.
        }
    }
}
