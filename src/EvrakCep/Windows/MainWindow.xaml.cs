/*
 * Drives the desktop window and its tray presence. On load it prepares settings and the download
 * folder, turns on autostart on the first run, and creates the cloud client and tray. It then
 * requests a pairing QR code, syncs once, starts a 20-second timer and checks for updates. Each
 * sync ensures a pairing exists, refreshes the paired-phone count and downloads every pending
 * transfer in order. _isWorking keeps pairing, sync and update checks from overlapping, and one
 * cancellation token shared by all cloud calls is cancelled when the window closes.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using QRCoder;

namespace BrinoTra.Windows;

public partial class MainWindow : Window
{
    private readonly SettingsStore _settingsStore = new();
    private readonly CancellationTokenSource _cancellation = new();
    /// <summary>
    /// Fires periodic syncs; started in Window_Loaded only once the cloud client and tray exist.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(20) };

    private CloudClient? _cloud;
    private PairingResponse? _pairing;
    private AppSettings _settings = new();
    /// <summary>
    /// True while a pairing refresh or sync runs; those and CheckUpdatesAsync return at once while
    /// it is set.
    /// </summary>
    private bool _isWorking;
    /// <summary>
    /// Makes LaunchAtStartup_Changed ignore checkbox changes made from code.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Lets Window_Closing go ahead with a real close; otherwise closing only hides to the tray.
    /// </summary>
    private bool _allowExit;
    private bool _backgroundMode;
    private int _downloadedToday;
    private int _pairedDeviceCount;
    private TrayService? _tray;

    public MainWindow()
    {
        InitializeComponent();
        _timer.Tick += async (_, _) =>
        {
            await SyncAsync();

            // Update checks ride on the tick but run only when none is recorded or the last
            // recorded one is more than six hours old.
            if (_settings.LastUpdateCheck is null || DateTimeOffset.UtcNow - _settings.LastUpdateCheck > TimeSpan.FromHours(6))
            {
                await CheckUpdatesAsync(true);
            }
        };
    }

    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            _settings = _settingsStore.LoadSettings();

            if (string.IsNullOrWhiteSpace(_settings.TargetFolder))
            {
                _settings.TargetFolder = DefaultTargetFolder();
            }

            Directory.CreateDirectory(_settings.TargetFolder);

            // The folder dialog appears only until a choice is confirmed once; cancelling it on
            // first launch still confirms the default folder.
            if (!_settings.HasConfirmedTargetFolder)
            {
                ChooseTargetFolder(firstLaunch: true);
            }

            Directory.CreateDirectory(_settings.TargetFolder);
            _settingsStore.SaveSettings(_settings);
            TargetFolderText.Text = _settings.TargetFolder;

            // Autostart is switched on only on the very first run; afterwards the registry alone
            // decides, and the checkbox mirrors it.
            if (!_settings.StartupChoiceInitialized)
            {
                StartupManager.SetEnabled(true);
                _settings.StartupChoiceInitialized = true;
                _settingsStore.SaveSettings(_settings);
            }

            LaunchAtStartupCheck.IsChecked = StartupManager.IsEnabled();

            _cloud = new CloudClient(CloudConfiguration.Load(), _settingsStore);

            _tray = new TrayService(
                ShowFromBackground,
                () => Dispatcher.Invoke(async () => await SyncAsync()),
                ExitApplication);

            // Cleared only after the checkbox was filled from the registry, so that assignment did
            // not write back to the registry.
            _isInitializing = false;
            // StartupManager puts --background into the autostart command, so an automatic start
            // begins hidden.
            _backgroundMode = Environment.GetCommandLineArgs()
                .Any(value => value.Equals("--background", StringComparison.OrdinalIgnoreCase));

            await RefreshPairingAsync();
            await SyncAsync();
            _timer.Start();
            await CheckUpdatesAsync(true);

            if (_backgroundMode)
            {
                // Queued at idle priority so hiding happens after higher-priority dispatcher work
                // such as layout and rendering.
                Dispatcher.BeginInvoke(HideToBackground, DispatcherPriority.ApplicationIdle);
            }
        }
        catch (Exception exception)
        {
            // A failure while loading configuration leaves _cloud null, which makes pairing and
            // sync no-ops. Any failure before the timer starts also leaves automatic syncing off.
            _isInitializing = false;
            DiagnosticsLog.Write("Başlatma hatası", exception);
            ShowError(exception.Message);
            SetStatus("Bağlantı bekleniyor", false);
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _timer.Stop();
        // Cancelling makes in-flight cloud calls end with OperationCanceledException, which the
        // handlers swallow because the token is cancelled; the source is disposed last.
        _cancellation.Cancel();
        _cloud?.Dispose();
        _tray?.Dispose();
        _cancellation.Dispose();
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowExit)
        {
            return;
        }

        // Any close request while _allowExit is false is cancelled and turned into a hide to the
        // tray; only ExitApplication and an update restart set it.
        e.Cancel = true;
        HideToBackground();
    }

    private void HideToBackground()
    {
        Hide();
        ShowInTaskbar = false;
        _tray?.ShowInfo(
            "EvrakCep Arka Plan Hizmeti",
            "Evraklar pencere kapalıyken de otomatik indirilecek.");
    }

    public void ShowFromBackground()
    {
        ShowInTaskbar = true;
        Show();

        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }

        Activate();
        // Toggling Topmost brings the window in front of others without leaving it pinned on top.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    private void ExitApplication()
    {
        // Runs on the window's dispatcher so _allowExit is set before Shutdown raises
        // Window_Closing.
        Dispatcher.Invoke(() =>
        {
            _allowExit = true;
            System.Windows.Application.Current.Shutdown();
        });
    }

    private static string DefaultTargetFolder() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "MUHASEBE",
        "Gider");

    private void ChooseTargetFolder(bool firstLaunch)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Evrakların kaydedileceği klasörü seçin",
            InitialDirectory = Directory.Exists(_settings.TargetFolder)
                ? _settings.TargetFolder
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            _settings.TargetFolder = dialog.FolderName;
        }
        else if (firstLaunch)
        {
            _settings.TargetFolder = DefaultTargetFolder();
        }

        Directory.CreateDirectory(_settings.TargetFolder);
        // Marked confirmed even when the dialog was cancelled, so it is not shown again on the
        // next start.
        _settings.HasConfirmedTargetFolder = true;
        _settingsStore.SaveSettings(_settings);
        TargetFolderText.Text = _settings.TargetFolder;
        SetStatus(firstLaunch ? "Hedef klasör hazır" : "Hedef klasör değiştirildi", true);
    }

    private void ChangeFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            ChooseTargetFolder(firstLaunch: false);
        }
        catch (Exception exception)
        {
            ShowError("Klasör değiştirilemedi: " + exception.Message);
        }
    }

    private void OpenFolder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            Directory.CreateDirectory(_settings.TargetFolder);
            Process.Start(new ProcessStartInfo("explorer.exe", $"\"{_settings.TargetFolder}\"")
            {
                UseShellExecute = true
            });
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Write("QR kod yenileme hatası", exception);
            ShowError("Klasör açılamadı: " + exception.Message);
        }
    }

    private void LaunchAtStartup_Changed(object? sender, RoutedEventArgs e)
    {
        if (_isInitializing)
        {
            return;
        }

        try
        {
            StartupManager.SetEnabled(LaunchAtStartupCheck.IsChecked == true);
            HideError();
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Write("Senkronizasyon hatası", exception);
            ShowError("Otomatik başlatma değiştirilemedi: " + exception.Message);
            // The checkbox is reset to the real registry state while changes are suppressed, so
            // the reset does not trigger another registry write.
            _isInitializing = true;
            LaunchAtStartupCheck.IsChecked = StartupManager.IsEnabled();
            _isInitializing = false;
        }
    }

    private async void RefreshPairing_Click(object? sender, RoutedEventArgs e)
        => await RefreshPairingAsync();

    private async Task RefreshPairingAsync()
    {
        // Shares the _isWorking guard with SyncAsync, so a click during a sync is ignored rather
        // than queued.
        if (_cloud is null || _isWorking)
        {
            return;
        }

        SetWorking(true);

        try
        {
            await RefreshPairingCoreAsync();
            SetStatus("QR kod hazır", true);
            HideError();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            SetStatus("Bağlantı bekleniyor", false);
            ShowError(exception.Message);
        }
        finally
        {
            SetWorking(false);
        }
    }

    private async Task RefreshPairingCoreAsync()
    {
        if (_cloud is null)
        {
            return;
        }

        // Every refresh requests a fresh pairing and replaces the QR image and one-time code
        // shown.
        _pairing = await _cloud.CreatePairingAsync(Path.GetFileName(_settings.TargetFolder), _cancellation.Token);
        QrImage.Source = CreateQrImage(_pairing.QrText);
        QrPlaceholder.Visibility = Visibility.Collapsed;
        PairingCodeText.Text = "Tek kullanımlık kod: " + _pairing.Code;
        PairingStatusText.Text = "Telefonunuzdan QR kodunu okutun";
        PairingStatusText.Foreground = (Brush)new BrushConverter().ConvertFrom("#667085")!;
        await UpdatePairingStatusAsync();
    }

    private async void SyncNow_Click(object? sender, RoutedEventArgs e) => await SyncAsync();

    private async Task SyncAsync()
    {
        if (_cloud is null || _isWorking)
        {
            return;
        }

        SetWorking(true);

        try
        {
            Directory.CreateDirectory(_settings.TargetFolder);

            // The pairing supplies the computer id; one is created here if the attempt during
            // startup failed.
            if (_pairing is null)
            {
                await RefreshPairingCoreAsync();
            }

            if (_pairing is null)
            {
                throw new InvalidOperationException("Bilgisayar bağlantısı oluşturulamadı.");
            }

            await UpdatePairingStatusAsync();

            var items = await _cloud.GetPendingAsync(_pairing.ComputerId, _cancellation.Token);
            PendingText.Text = items.Count.ToString();

            // Downloads run one at a time. A failure stops the loop, and transfers not yet marked
            // downloaded are returned again by the next sync's pending query.
            for (var index = 0; index < items.Count; index++)
            {
                SetStatus($"{index + 1}/{items.Count} evrak indiriliyor…", true);
                await _cloud.DownloadAsync(items[index], _settings.TargetFolder, _cancellation.Token);
                _downloadedToday++;
                // The count left after this item, e.g. with 3 items, finishing index 0 shows 2.
                PendingText.Text = (items.Count - index - 1).ToString();
                DownloadedText.Text = $"Bugün {_downloadedToday} evrak indirildi";
            }

            LastSyncText.Text = $"Son kontrol: {DateTime.Now:HH:mm}";
            SetStatus(items.Count == 0 ? "Yeni evrak bekleniyor" : "Tüm evraklar indirildi", true);
            HideError();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            SetStatus("Bağlantı bekleniyor", false);
            ShowError(exception.Message);
        }
        finally
        {
            SetWorking(false);
        }
    }

    private async Task UpdatePairingStatusAsync()
    {
        if (_cloud is null || _pairing is null)
        {
            return;
        }

        var pairedCount = await _cloud.GetPairedDeviceCountAsync(_pairing.ComputerId, _cancellation.Token);

        // An unchanged non-zero count returns early, so a sync does not overwrite later status
        // text. For example, a count of 1 after 1 returns, while 0 always rewrites the prompt.
        if (pairedCount == _pairedDeviceCount && pairedCount > 0)
        {
            return;
        }

        _pairedDeviceCount = pairedCount;

        if (pairedCount > 0)
        {
            PairingStatusText.Text = pairedCount == 1
                ? "Telefon başarıyla bağlandı"
                : $"{pairedCount} telefon başarıyla bağlandı";
            PairingStatusText.Foreground = (Brush)new BrushConverter().ConvertFrom("#067647")!;
            SetStatus("Telefon bağlı · Yeni evrak bekleniyor", true);
        }
        else
        {
            PairingStatusText.Text = "Telefonunuzdan QR kodunu okutun";
            PairingStatusText.Foreground = (Brush)new BrushConverter().ConvertFrom("#667085")!;
        }
    }

    /// <summary>
    /// Uses error-correction level M and 8 pixels per module. OnLoad caching reads the whole PNG
    /// during EndInit so the stream can be disposed, and Freeze makes the image immutable and
    /// usable from any thread.
    /// </summary>
    private static BitmapImage CreateQrImage(string text)
    {
        using var generator = new QRCodeGenerator();
        using var qrData = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
        using var qrCode = new PngByteQRCode(qrData);
        using var stream = new MemoryStream(qrCode.GetGraphic(8));

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    private async void CheckUpdates_Click(object? sender, RoutedEventArgs e)
        => await CheckUpdatesAsync(false);

    private async Task CheckUpdatesAsync(bool silent)
    {
        if (_isWorking)
        {
            return;
        }

        try
        {
            // The check time is saved before the request, so a failed check also postpones the
            // next automatic one by six hours.
            _settings.LastUpdateCheck = DateTimeOffset.UtcNow;
            _settingsStore.SaveSettings(_settings);

            var staged = await UpdateService.CheckAndStageAsync(_cancellation.Token);

            // Null means nothing was staged; silent checks from startup and the timer show no
            // message box.
            if (staged is null)
            {
                if (!silent)
                {
                    System.Windows.MessageBox.Show(
                        this,
                        "EvrakCep güncel.",
                        "Güncelleme",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            SetStatus($"EvrakCep {staged.Version} güncellemesi kuruluyor…", true);
            _tray?.ShowInfo("EvrakCep güncelleniyor", $"{staged.Version} sürümü indirildi. Uygulama yeniden başlatılacak.");
            // After handing over to the staged update, _allowExit lets Shutdown close the window
            // instead of hiding it.
            UpdateService.RestartIntoStagedUpdate(staged);
            _allowExit = true;
            System.Windows.Application.Current.Shutdown();
        }
        catch (OperationCanceledException) when (_cancellation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            DiagnosticsLog.Write("Güncelleme hatası", exception);

            // Silent checks only log failures; the error banner appears only for manual checks.
            if (!silent)
            {
                ShowError("Güncelleme denetlenemedi: " + exception.Message);
            }
        }
    }

    /// <summary>
    /// Only the sync button is disabled while working; the pairing refresh button relies on the
    /// _isWorking check instead.
    /// </summary>
    private void SetWorking(bool working)
    {
        _isWorking = working;
        BusyIndicator.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
        SyncButton.IsEnabled = !working;
    }

    private void SetStatus(string message, bool connected)
    {
        StatusText.Text = message;
        StatusDot.Fill = (Brush)new BrushConverter().ConvertFrom(connected ? "#12B76A" : "#E6A23C")!;
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorText.Text = "";
        ErrorText.Visibility = Visibility.Collapsed;
    }
}
