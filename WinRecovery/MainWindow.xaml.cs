/*
 * Runs a WPF window that scans a disk volume or raw image file for deleted files, lists them for
 * preview, and recovers them to a chosen folder. A scan first tries filesystem parsers for deleted
 * entries, then can optionally carve the whole device for file signatures. It also saves and loads
 * scan sessions, exports reports and creates or opens disk images. The window holds at most one
 * open block device in _currentDevice, and every listed RecoverableItem keeps a reference to the
 * device it was read from. Every action that uses the engine first awaits
 * EnsureEngineSessionReadyAsync. Heavy work runs on thread-pool tasks that reach the UI through
 * Dispatcher.Invoke, and the Pause and Cancel buttons steer the scan loops through _pauseEvent and
 * _scanCts.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WinRecovery.Carving;
using WinRecovery.Core;
using WinRecovery.Core.Session;
using WinRecovery.Disk;
using WinRecovery.FileSystems;
using WinRecovery.Preview;
using WinRecovery.Recovery;
using WinRecovery.Security;
using WinRecovery.Services;
using System.Diagnostics;
using WinRecovery.Resources;

namespace WinRecovery
{
    /// <summary>MainWindow: WPF arayüzü (XAML kod-arkası).</summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Language choices in the order shown in LanguageComboBox; the constructor matches the
        /// saved code against this order to pick SelectedIndex, and LanguageOption.ToString
        /// supplies the visible text.
        /// </summary>
        private static readonly List<LanguageOption> Languages = new List<LanguageOption>
        {
            new LanguageOption("tr", "Turkce"),
            new LanguageOption("en", "English"),
            new LanguageOption("de", "Deutsch")
        };

        /// <summary>
        /// Backing list for ResultsGrid and for the filtered default view in ApplyResultsFilter;
        /// worker threads add to it only through Dispatcher.Invoke, so it changes only on the UI
        /// thread.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<RecoverableItem> _items = new();
        /// <summary>
        /// Drive combo entries as display strings; scan and imaging read the drive letter from the
        /// first two characters, and image entries start with the "[İmaj]" prefix and resolve to a
        /// file through _imagePaths.
        /// </summary>
        private readonly System.Collections.ObjectModel.ObservableCollection<string> _driveOptions = new();
        /// <summary>
        /// True only while the constructor sets the initial language and theme selections, so the
        /// SelectionChanged handlers skip applying and saving values that are already in effect.
        /// </summary>
        private readonly bool _initializing;
        /// <summary>
        /// The single device this window owns; it is disposed when a scan or image load replaces it
        /// and when the window closes, and it also serves as the fallback for items that carry no
        /// device of their own.
        /// </summary>
        private IBlockDevice? _currentDevice;
        /// <summary>The image file behind each "[İmaj]" entry, so a scan opens the image its entry names.</summary>
        private readonly Dictionary<string, string> _imagePaths = new();
        /// <summary>
        /// Display string of the last scanned combo entry, used as the session's device name when
        /// no device is open.
        /// </summary>
        private string _scannedDriveLabel = "Bilinmeyen";
        /// <summary>
        /// Filesystem name found by the last scan or loaded session; it is written from the scan
        /// worker and saved into session files.
        /// </summary>
        private string _detectedFsName = "Bilinmeyen";
        /// <summary>
        /// One token source per scan or imaging run; OnCancelScanClicked cancels it, and the worker
        /// loops check it after each pause wait.
        /// </summary>
        private CancellationTokenSource? _scanCts;

        /// <summary>
        /// Starts signalled so loops run freely; Reset pauses every loop that calls Wait, and Set
        /// resumes them, so cancel and the scan's finally block also Set it to keep a paused worker
        /// from blocking forever.
        /// </summary>
        private readonly ManualResetEventSlim _pauseEvent = new ManualResetEventSlim(initialState: true);
        /// <summary>
        /// UI-side flag mirroring _pauseEvent so the single Pause/Resume button knows which way to
        /// toggle.
        /// </summary>
        private bool _isPaused;

        public MainWindow()
        {
            // Named XAML elements only exist after this call, so every line below must follow it.
            this.InitializeComponent();

            TxtAppVersion.Text = "V " + App.MevcutSurum;

            // Bindings are set before PopulateDrives so the drive list fills the combo directly.
            ResultsGrid.ItemsSource = _items;
            DriveComboBox.ItemsSource = _driveOptions;
            LanguageComboBox.ItemsSource = Languages;
            ThemeComboBox.ItemsSource = AppThemeService.List;

            // Fills the drive list and selects its first entry; this happens before _initializing
            // is set because drive selection has no guard.
            PopulateDrives();

            // Setting SelectedIndex below raises SelectionChanged; the flag makes those handlers
            // return at once instead of re-saving the current language and theme.
            _initializing = true;
            // If the saved language code matches no entry, no entry is selected and the combo
            // stays empty.
            string savedLang = LanguageService.Instance.CurrentLanguage;
            for (int i = 0; i < Languages.Count; i++)
            {
                if (string.Equals(Languages[i].Code, savedLang, StringComparison.OrdinalIgnoreCase))
                {
                    LanguageComboBox.SelectedIndex = i;
                    break;
                }
            }

            // The theme is applied here directly because OnThemeChanged ignores the selection made
            // during startup.
            string savedTheme = AppThemeService.LoadSavedTheme();
            AppThemeService.Apply(savedTheme);
            for (int i = 0; i < AppThemeService.List.Length; i++)
            {
                if (string.Equals(AppThemeService.List[i].Key, savedTheme, StringComparison.OrdinalIgnoreCase))
                {
                    ThemeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // Runs once explicitly, since the guarded language handler does not; it also resets
            // StatusText to the localized default.
            UpdateLanguageTexts();
            // From here on, user changes in the language and theme combos are applied and
            // persisted.
            _initializing = false;

            // Hooked after setup so closing always releases the device held in _currentDevice.
            this.Closing += OnWindowClosing;
        }

        /// <summary>
        /// Releases only the device in _currentDevice; a device opened just for disk imaging is
        /// disposed by its own handler.
        /// </summary>
        private void OnWindowClosing(object? sender, CancelEventArgs e)
        {
            if (_currentDevice != null)
            {
                _currentDevice.Dispose();
                _currentDevice = null;
            }
        }

        /// <summary>
        /// Builds entries such as "C:\ Label [Fixed]" from the system drive list; clearing the list
        /// also drops any "[İmaj]" entries added by LoadImageDeviceInternal.
        /// </summary>
        private void PopulateDrives()
        {
            _driveOptions.Clear();
            var drives = System.IO.DriveInfo.GetDrives();
            foreach (var drive in drives)
            {
                // Reading VolumeLabel can throw for some drives; the fallback entry is just the
                // drive name, which still starts with the letter and colon the scan needs.
                try
                {
                    // Drives that are not ready get a placeholder label instead of their volume
                    // label.
                    string volumeLabel = drive.IsReady ? drive.VolumeLabel : "(hazir degil)";
                    _driveOptions.Add($"{drive.Name} {volumeLabel} [{drive.DriveType}]");
                }
                catch
                {
                    _driveOptions.Add(drive.Name);
                }
            }

            // The first entry is selected by default, so a scan can start without the user
            // touching the combo.
            if (_driveOptions.Count > 0)
            {
                DriveComboBox.SelectedIndex = 0;
            }
        }

        private void OnExitClicked(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Clicking the edition badge opens the same About dialog as the Help menu.
        /// </summary>
        private void OnEditionBadgeClicked(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OnAboutClicked(sender, e);
        }

        private void OnAboutClicked(object sender, RoutedEventArgs e)
        {
            var aboutWin = new AboutWindow
            {
                Owner = this
            };
            // Subscribing lets the badge change while the modal dialog is still open; the call
            // after ShowDialog covers the case where no event was raised.
            aboutWin.LicenseUpdated += UpdateHeaderLicenseBadge;
            aboutWin.ShowDialog();
            UpdateHeaderLicenseBadge();
        }

        public void UpdateHeaderLicenseBadge()
        {
            // Returns when the badge element is not available, so callers can invoke this at any
            // time.
            if (EditionBadgeTb == null) return;

            // Portable mode takes precedence over the license state, so a portable run shows
            // "Portable" even with a Pro license.
            if (AppConfigStore.IsPortableMode())
            {
                EditionBadgeTb.Text = "Portable";
            }
            else if (App.CurrentLicense != null && App.CurrentLicense.IsPro)
            {
                EditionBadgeTb.Text = "Pro Lisans";
            }
            else
            {
                EditionBadgeTb.Text = "Standart";
            }
        }

        /// <summary>
        /// Wraps a synchronous modal MessageBox in a completed task, so awaiting it returns only
        /// after the user closes the box and never yields to other work.
        /// </summary>
        private Task ShowModernDialogAsync(string title, string message)
        {
            System.Windows.MessageBox.Show(this, message, title, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return Task.CompletedTask;
        }

        private Task<bool> ShowModernConfirmAsync(string title, string message)
        {
            // Only an explicit Yes yields true; No or closing the box yields false.
            var result = System.Windows.MessageBox.Show(this, message, title, System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question);
            return Task.FromResult(result == System.Windows.MessageBoxResult.Yes);
        }

        private void OnRefreshDrivesClicked(object sender, RoutedEventArgs e)
        {
            PopulateDrives();
            StatusText.Text = "Surucu listesi yenilendi.";
        }

        private void OnCopyNameClicked(object sender, RoutedEventArgs e)
        {
            // Copies only when a result row is selected and its name is non-empty; a
            // multi-selection copies the current SelectedItem only.
            if (ResultsGrid.SelectedItem is RecoverableItem item && !string.IsNullOrEmpty(item.Name))
            {
                Clipboard.SetText(item.Name);
                StatusText.Text = $"Dosya adi panoya kopyalandi: {item.Name}";
            }
        }

        private void OnCopyPathClicked(object sender, RoutedEventArgs e)
        {
            // Same rule as the name copy, applied to the row's virtual path.
            if (ResultsGrid.SelectedItem is RecoverableItem item && !string.IsNullOrEmpty(item.Path))
            {
                Clipboard.SetText(item.Path);
                StatusText.Text = $"Dosya yolu panoya kopyalandi: {item.Path}";
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Re-applies the current theme once the visual tree is loaded, and refreshes the badge
            // for the license state known at that point.
            AppThemeService.Apply(AppThemeService.CurrentTheme);
            UpdateHeaderLicenseBadge();
        }

        private void OnThemeChanged(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selection changes the constructor makes, so startup does not re-save the
            // theme.
            if (_initializing)
            {
                return;
            }

            if (ThemeComboBox.SelectedItem is AppThemeService.ThemeItem item)
            {
                // Applies first and then persists, so the saved theme always matches the one on
                // screen.
                AppThemeService.Apply(item.Key);
                AppThemeService.SaveTheme(item.Key);
                StatusText.Text = $"Tema uygulandı: {item.Label}";
            }
        }

        private void OnLanguageChanged(object sender, SelectionChangedEventArgs e)
        {
            // Same startup guard as the theme handler.
            if (_initializing)
            {
                return;
            }

            if (LanguageComboBox.SelectedItem is LanguageOption option)
            {
                // The language is applied, saved to config, and then the visible texts are rebuilt
                // in that order, because UpdateLanguageTexts reads CurrentLanguage.
                LanguageService.Instance.Apply(option.Code);
                AppConfigStore.SetDil(option.Code);
                UpdateLanguageTexts();
            }
        }

        private void UpdateLanguageTexts()
        {
            // Menu headers, labels and buttons come from LanguageService resource keys; the theme
            // label is chosen by language code just below.
            FileMenu.Header = LanguageService.Instance.GetString("File.Menu");
            HelpMenu.Header = LanguageService.Instance.GetString("Help.Menu");
            
            // Any language code other than en or de falls back to the Turkish theme label.
            string lang = LanguageService.Instance.CurrentLanguage;
            // Basit çeviri haritası sadece menüler ve tema/dil çalışsın diye eksik XAML anahtarlarını manuel geçiyoruz
            if (string.Equals(lang, "en", StringComparison.OrdinalIgnoreCase))
                ThemeLabel.Text = "Theme:";
            else if (string.Equals(lang, "de", StringComparison.OrdinalIgnoreCase))
                ThemeLabel.Text = "Thema:";
            else
                ThemeLabel.Text = "Tema:";

            LanguageLabel.Text = LanguageService.Instance.GetString("Language.Label");
            ScanButton.Content = LanguageService.Instance.GetString("Scan.Start");
            ScanButton.ToolTip = LanguageService.Instance.GetString("Scan.ToolTip");
            RecoverButton.Content = LanguageService.Instance.GetString("Recover.Start");
            RecoverButton.ToolTip = LanguageService.Instance.GetString("Recover.ToolTip");
            // Overwrites whatever status message was showing, so each language switch resets the
            // status line.
            StatusText.Text = LanguageService.Instance.GetString("Status.Text");
        }

        /// <summary>
        /// Converts a byte count with 1024-based steps and one decimal place; for example 1536
        /// gives "1.5 KB" and 5,000,000 gives "4.8 MB", while a negative count shows "-".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 0) return "-";
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024L * 1024) return $"{bytes / 1024.0:0.0} KB";
            if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024.0):0.0} MB";
            return $"{bytes / (1024.0 * 1024.0 * 1024.0):0.0} GB";
        }

        /// <summary>
        /// Maps a carving signature id to the extension used in carved file names and their virtual
        /// folder; several ids share one extension, and any unlisted id becomes "dat".
        /// </summary>
        private static string GetSignatureExtension(ushort sigId)
        {
            return sigId switch
            {
                1 => "jpg",
                2 => "png",
                3 => "pdf",
                4 or 5 => "gif",
                6 => "bmp",
                7 or 8 or 22 => "tif",
                9 => "zip",
                10 or 11 => "rar",
                12 => "7z",
                13 or 14 => "mp4",
                15 => "avi",
                16 => "mkv",
                17 => "sqlite",
                18 => "doc",
                19 => "pst",
                20 => "eml",
                21 => "heic",
                23 => "flac",
                24 => "mp3",
                25 => "ogg",
                26 => "wav",
                27 => "elf",
                28 => "exe",
                29 => "ico",
                _ => "dat"
            };
        }

        /// <summary>Tarama / kurtarma öncesi tek seferlik, sunucu tarafı motor aktivasyonunu doğrular.</summary>
        private async Task<bool> EnsureEngineSessionReadyAsync()
        {
            // Fast path: once the vault is unlocked, later scans, recoveries and image actions
            // skip every activation step.
            if (EngineConstantVault.IsUnlocked)
            {
                return true;
            }

            try
            {
                // First tries a locally held session; only the engine security exception is
                // caught, so any other exception reaches the caller.
                WinRecoveryEngineGuard.AcquireSession();
                return true;
            }
            catch (WinRecoveryEngineSecurityException)
            {
                // Asagidaki cevrimici aktivasyon akisina devam et.
            }

            try
            {
                // Waits for an activation attempt started at application startup, so this check
                // does not race it; any failure there is ignored and handled by the loop below.
                if (App.StartupActivationTask != null)
                {
                    await App.StartupActivationTask;
                }
            }
            catch
            {
            }

            // Repeats online activation until the vault unlocks or the user declines a retry; each
            // pass shows a Yes/No prompt after a failed attempt.
            while (!EngineConstantVault.IsUnlocked)
            {
                bool activated = false;
                try
                {
                    // Any exception from the activation call counts as a failed attempt; no
                    // cancellation token is passed, so each attempt runs until the call returns.
                    activated = await EngineActivationManager.EnsureActivatedAsync("https://license.example/api/v1/engine/activate", null, default(CancellationToken));
                }
                catch
                {
                    activated = false;
                }

                // Success needs both a true result and an unlocked vault; a true result that
                // leaves the vault locked still leads to the retry prompt.
                if (activated && EngineConstantVault.IsUnlocked)
                {
                    return true;
                }

                bool retry = await ShowModernConfirmAsync(
                    "Motor Aktivasyonu Gerekli",
                    "WinRecovery Pro motorunu etkinlestirmek icin internet baglantisi veya yerel aktivasyon onbellegi bulunamadi.\n\n" +
                    "Ilk kullanimda tek seferlik cevrimici dogrulama gerekir; internet baglantisini sagladiktan sonra " +
                    "yeniden deneyebilirsiniz.\n\nYeniden denemek istiyor musunuz?");

                // Declining leaves a status message and returns false, so the calling action stops
                // before touching any device.
                if (!retry)
                {
                    StatusText.Text = "Motor aktivasyonu tamamlanamadi (cevrimdisi).";
                    return false;
                }
            }

            // Reached only when the vault becomes unlocked between passes, which ends the loop
            // without the check above returning.
            return true;
        }

        /// <summary>
        /// Runs a full scan: engine check, device resolution, button lockout, device open, health
        /// check, filesystem enumeration, optional deep carving, and a finally block that always
        /// restores the buttons.
        /// </summary>
        private async void OnScanClicked(object sender, RoutedEventArgs e)
        {
            if (!await EnsureEngineSessionReadyAsync())
            {
                return;
            }

            if (DriveComboBox.SelectedItem == null)
            {
                await ShowModernDialogAsync("Uyari", "Lutfen taranacak bir surucu secin.");
                return;
            }

            // The combo holds plain strings, so the entry text decides whether this is an image or
            // a drive.
            string selectedDevice = DriveComboBox.SelectedItem.ToString()!;
            bool isImageFile = selectedDevice.StartsWith("[İmaj]");
            string? driveLetter = null;
            string? path = null;

            if (isImageFile)
            {
                driveLetter = "İmaj Dosyası";
                // Image entries resolve to the file path recorded by LoadImageDeviceInternal under
                // that exact label.
                path = _imagePaths[selectedDevice];
            }
            else if (selectedDevice.Length >= 2 && selectedDevice[1] == ':')
            {
                // Turns an entry such as "D:\ Data [Fixed]" into "D:" and the raw volume path
                // "\\.\D:".
                driveLetter = selectedDevice.Substring(0, 2);
                path = @"\\.\" + driveLetter;
            }
            else
            {
                await ShowModernDialogAsync("Hata", "Geçerli bir sürücü harfi tespit edilemedi.");
                return;
            }

            // The checkbox is read once, so toggling it during a scan does not change the running
            // scan.
            bool deepScan = DeepScanCheckBox.IsChecked == true;
            _scannedDriveLabel = selectedDevice;
            // Reset so a scan that finds no filesystem does not keep the previous name for session
            // saving.
            _detectedFsName = "Bilinmeyen";

            // Tür filtresi
            FileCategory targetCategory = FileCategory.All;
            // Filter combo indexes 0 to 4 are cast directly to FileCategory, which relies on the
            // combo items following the enum order; any other index, including -1, keeps All.
            int filterIdx = ScanFilterComboBox?.SelectedIndex ?? 0;
            if (filterIdx >= 0 && filterIdx <= 4) targetCategory = (FileCategory)filterIdx;

            // A fresh token source per scan, so a cancel from an earlier run does not carry over.
            _scanCts = new CancellationTokenSource();
            // The event is set and the flag cleared so the scan starts unpaused even if a previous
            // run ended while paused.
            _pauseEvent.Set();
            _isPaused = false;
            // Scan and recovery are locked out while the scan runs; the finally block below
            // re-enables them on every exit path.
            ScanButton.IsEnabled = false;
            PauseResumeButton.IsEnabled = true;
            PauseResumeButton.Content = "⏸️ Duraklat";
            CancelScanButton.IsEnabled = true;
            RecoverButton.IsEnabled = false;
            RecoverAllButton.IsEnabled = false;
            ScanProgressBar.IsIndeterminate = true;
            StatusText.Text = $"{driveLetter} taranıyor, lütfen bekleyin...";
            // Previous results are cleared before the new run; only items from this scan will be
            // listed.
            _items.Clear();
            // Set only when the user asks to image the drive first, and acted on after the finally
            // block restores the buttons.
            bool imageFirst = false;

            try
            {
                // An image scan reuses the device opened by LoadImageDeviceInternal while that
                // image is still the open device. Otherwise any previous device, including another
                // loaded image, is disposed first, and the image or volume is opened itself.
                IBlockDevice? openedDevice = isImageFile && _currentDevice?.DisplayName == path ? _currentDevice : null;

                // No open device can be reused, so the old one is released before a new one is
                // opened.
                if (openedDevice == null && _currentDevice != null)
                {
                    _currentDevice.Dispose();
                    _currentDevice = null;
                }

                IBlockDevice? deviceToUse = null;
                if (isImageFile && openedDevice != null)
                {
                    deviceToUse = openedDevice;
                }
                else
                {
                    try
                    {
                        // A Win32 error on open is reported as missing administrator rights; any
                        // other exception falls through to the outer catch.
                        deviceToUse = isImageFile ? new RawImageDevice(path!) : new VolumeDevice(path!);
                    }
                    catch (Win32Exception winEx)
                    {
                        await ShowModernDialogAsync("Yönetici İzni Gerekli",
                            $"Sürücüye erişim engellendi!\n\nFiziksel veya mantıksal sürücüleri doğrudan okumak için uygulamayı " +
                            $"'Yönetici Olarak Çalıştır' (Run as Administrator) ile başlatmalısınız.\n\nHata: {winEx.Message}");
                        StatusText.Text = "Erişim engellendi (Yönetici izni gerekli).";
                        // Returning from inside the try still runs the finally block, so the
                        // buttons come back.
                        return;
                    }
                }

                // Stored before scanning so the device stays open afterwards for preview and
                // recovery, and so closing the window disposes it.
                _currentDevice = deviceToUse;
                string healthWarning = string.Empty;

                // The health check reads sectors, so it runs off the UI thread; the lambda writes
                // healthWarning, which is read only after the await.
                bool healthy = await Task.Run(() => ForensicDiskImager.QuickHealthCheck(deviceToUse, out healthWarning));
                if (!healthy)
                {
                    bool? confirm = await ShowModernConfirmAsync("Fiziksel Hasar / Bozuk Sektör Uyarısı",
                        $"⚠️ Bu sürücüde yoğun hasar veya yanıt vermeyen sektörler tespit edildi!\n\n({healthWarning})\n\n" +
                        "Diski doğrudan taramak fiziksel yıpranmayı artırabilir. Taramaya geçmeden önce bu diskin " +
                        "sektör sektör güvenli bir imaj kopyasını (RAW/DD) almak ister misiniz?\n\n" +
                        "(Evet: İmaj Al / Hayır: Doğrudan Taramaya Devam Et)");

                    // Yes switches to imaging; No or closing the box continues with a direct scan
                    // of the same device.
                    if (confirm == true)
                    {
                        // The scan returns here and lets the imaging flow take over at the end of
                        // the finally block below, after the scan buttons are restored, so imaging
                        // keeps them disabled while it runs.
                        imageFirst = true;
                        return;
                    }
                }

                // The whole scan runs on one worker; each UI update goes through
                // Dispatcher.Invoke, which blocks the worker until the UI thread has applied it,
                // so items appear in discovery order.
                await Task.Run(() =>
                {
                    int foundCount = 0;
                    IFileSystem? fs = null;

                    // 1. Filesystem Scanning (NTFS, FAT, exFAT, ext4, HFS+)
                    if (NtfsFileSystem.TryDetect(deviceToUse))
                    {
                        fs = new NtfsFileSystem(deviceToUse);
                        _detectedFsName = "NTFS";
                    }
                    else if (FatFileSystem.TryDetect(deviceToUse))
                    {
                        fs = new FatFileSystem(deviceToUse);
                        _detectedFsName = "FAT32";
                    }
                    else if (ExFatFileSystem.TryDetect(deviceToUse))
                    {
                        fs = new ExFatFileSystem(deviceToUse);
                        _detectedFsName = "exFAT";
                    }
                    else if (ExtFileSystem.TryDetect(deviceToUse))
                    {
                        fs = new ExtFileSystem(deviceToUse);
                        _detectedFsName = "ext4 (Linux)";
                    }
                    else if (HfsPlusFileSystem.TryDetect(deviceToUse))
                    {
                        fs = new HfsPlusFileSystem(deviceToUse);
                        _detectedFsName = "HFS+ (macOS)";
                    }

                    if (fs != null)
                    {
                        // The filesystem object is disposed after enumeration while the device
                        // stays open, because listed items keep reading from the device.
                        using (fs)
                        {
                            foreach (var entry in fs.EnumerateDeleted())
                            {
                                // Blocks here while paused; the cancel check follows so a cancel
                                // issued during a pause ends the loop as soon as the event is set.
                                _pauseEvent.Wait();
                                if (_scanCts.IsCancellationRequested) break;

                                // Tür filtresi
                                if (targetCategory != FileCategory.All && !FileCategoryHelper.MatchesCategory(entry.Name, targetCategory))
                                {
                                    continue;
                                }

                                RecoveryPriority recPrio = entry.Recovery;
                                
                                // Kürek Atlayıcı: 0x00 dolu veriyi en baştan çöptür diye atlamak yerine sarı/kırmızı olarak gösterelim
                                if (entry.Deleted && recPrio == RecoveryPriority.Impossible && entry.Size > 0 && (entry as IExtendedFileEntry)?.ResidentData == null)
                                {
                                    double zeroRatio = VolumeGeometry.GetZeroFilledRatio(deviceToUse, entry);
                                    if (zeroRatio >= 0.99)
                                    {
                                        recPrio = RecoveryPriority.Likely; // "B" Sınıfı: Adli İmaj (Kırmızı)
                                    }
                                    else if (zeroRatio > 0)
                                    {
                                        recPrio = RecoveryPriority.Maybe; // "A" Sınıfı: Kısmi Adli İmaj (Sarı)
                                    }
                                }

                                // Counted after filtering, so the status line shows listed
                                // entries, not everything the filesystem enumerated.
                                foundCount++;
                                var item = new RecoverableItem
                                {
                                    Entry = entry,
                                    Device = deviceToUse,
                                    Name = entry.Name,
                                    Size = FormatSize(entry.Size),
                                    Recovery = recPrio.ToString(),
                                    Path = entry.Path
                                };
                                
                                // One synchronous UI call per entry keeps the list and the counter
                                // in step.
                                Dispatcher.Invoke(() =>
                                {
                                    _items.Add(item);
                                    StatusText.Text = $"{foundCount} silinmis dosya bulundu ({_detectedFsName})...";
                                });
                            }
                        }
                    }

                    // 2. Derin Tarama (Raw File Carving)
                    if (deepScan && !_scanCts.IsCancellationRequested)
                    {
                        Dispatcher.Invoke(() => StatusText.Text = "Derin Tarama baslatildi (Imzalar araniyor)...");

                        // This carver is used only to see whether the native carver is available
                        // and is disposed at the end; the pipeline builds its own carvers through
                        // the factory below.
                        ICarver carver = NativeCarver.TryCreate(out var native) ? (ICarver)native : new ManagedCarver();
                        // Built-in signatures indexed by id for size resolution; a later signature
                        // with the same id replaces an earlier one.
                        var sigById = new Dictionary<ushort, SignatureLibrary.Signature>();
                        foreach (SignatureLibrary.Signature sig in SignatureLibrary.BuiltIn)
                        {
                            sigById[sig.Id] = sig;
                        }

                        try
                        {
                            long total = deviceToUse.TotalBytes;
                            // The device is read in 4 MiB chunks; successive chunks overlap by 64
                            // KiB because of how processed advances below.
                            int readChunkSize = 4 * 1024 * 1024;
                            byte[] carvingBuf = new byte[readChunkSize];
                            long processed = 0;

                            bool nativeCarver = carver is NativeCarver;
                            CarvingPipeline pipeline = new CarvingPipeline(
                                () => NativeCarver.TryCreate(out var c) ? (ICarver)c : new ManagedCarver(),
                                1024 * 1024, 64, 0);

                            // Because chunks overlap, a signature in the overlap can be reported
                            // twice; this set keeps only the first report of each signature and
                            // offset pair.
                            var seenHits = new HashSet<long>();

                            while (processed < total)
                            {
                                _pauseEvent.Wait();
                                if (_scanCts.IsCancellationRequested) break;

                                // Caps the final read at the bytes left, for example 1 MiB when
                                // only that much remains.
                                int bytesToRead = (int)Math.Min(readChunkSize, total - processed);
                                int read = deviceToUse.ReadUnaligned(processed, carvingBuf, bytesToRead);
                                // A failed or empty read ends carving early, and the loop treats
                                // the scan as finished.
                                if (read <= 0) break;

                                // A full read reuses the shared buffer; a short read is copied
                                // into an exact-length array so the zero check and the pipeline
                                // see only valid bytes.
                                byte[] chunkData = carvingBuf;
                                if (read < readChunkSize)
                                {
                                    chunkData = new byte[read];
                                    Buffer.BlockCopy(carvingBuf, 0, chunkData, 0, read);
                                }

                                // Hızlandırma (Atlama): Tamamen sıfırlanmış blokları carving motoruna göndermeden geç
                                if (nativeCarver && NativeCarver.IsZeroBlock(chunkData))
                                {
                                    // The last chunk jumps processed to total to end the loop;
                                    // other chunks step forward by the read length minus 64 KiB,
                                    // for example 4,194,304 - 65,536 = 4,128,768 bytes, and by at
                                    // least 1 byte when a read is 64 KiB or shorter.
                                    if (processed + read >= total)
                                    {
                                        processed = total;
                                    }
                                    else
                                    {
                                        processed += Math.Max(1, read - 65536);
                                    }
                                    // The total > 0 guard avoids dividing by zero; the multiply
                                    // happens in long arithmetic before dividing.
                                    int zeroPercent = total > 0 ? (int)((processed * 100) / total) : 100;
                                    Dispatcher.Invoke(() =>
                                    {
                                        ScanProgressBar.IsIndeterminate = false;
                                        ScanProgressBar.Value = zeroPercent;
                                    });
                                    continue;
                                }

                                IReadOnlyList<CarveHit> hits;
                                try
                                {
                                    // The absolute chunk start is passed, so the hit offsets are
                                    // absolute device offsets that stay valid across chunks.
                                    hits = pipeline.Run(chunkData, processed, _scanCts.Token);
                                }
                                catch (OperationCanceledException) { break; }
                                catch (AggregateException) when (_scanCts.IsCancellationRequested) { break; }

                                if (hits != null && hits.Count > 0)
                                {
                                    var batchItems = new List<RecoverableItem>();

                                    foreach (var hit in hits)
                                    {
                                        // The signature id fills the top 16 bits and is XORed with
                                        // the offset, so id 2 at offset 0x1000 gives
                                        // 0x0002000000001000; offsets below 2^48 keep different
                                        // pairs apart.
                                        long hitKey = ((long)hit.SigId << 48) ^ hit.Offset;
                                        if (seenHits.Add(hitKey))
                                        {
                                            // Filtering happens after the hit is recorded as seen,
                                            // so a skipped hit is not re-examined in the next
                                            // overlapping chunk.
                                            if (targetCategory != FileCategory.All && !FileCategoryHelper.MatchesSigId(hit.SigId, targetCategory))
                                            {
                                                continue;
                                            }

                                            foundCount++;

                                            string carveExt = GetSignatureExtension(hit.SigId);

                                            // With a known signature, the size is resolved from
                                            // the device data; an unknown id gives -1, which
                                            // forces the default size below.
                                            sigById.TryGetValue(hit.SigId, out var carveSig);
                                            long deterministicSize = carveSig != null
                                                ? ManagedCarver.ResolveSizeFromDevice(deviceToUse, total, hit, carveSig, chunkData, processed)
                                                : -1L;
                                            // The fallback limit is the signature's MaxSizeMB or
                                            // else 10 MiB, and every size is clamped to the bytes
                                            // left after the hit; a hit 3 MiB before the end with
                                            // no resolved size gets 3 MiB.
                                            long maxSizeDefault = carveSig != null && carveSig.MaxSizeMB > 0 ? carveSig.MaxSizeMB * 1024L * 1024L : 10 * 1024L * 1024L;
                                            long remainingInVolume = Math.Max(0L, total - hit.Offset);
                                            long resolvedSize = deterministicSize > 0 ? Math.Min(deterministicSize, remainingInVolume) : Math.Min(maxSizeDefault, remainingInVolume);

                                            // Up to 32 bytes at the hit are copied from the
                                            // current chunk for validation; a hit that falls
                                            // outside this chunk gets an empty buffer.
                                            int sniffOffset = (int)(hit.Offset - processed);
                                            int sniffLen = (sniffOffset >= 0 && sniffOffset < chunkData.Length) ? Math.Min(32, chunkData.Length - sniffOffset) : 0;
                                            byte[] sniffBuf = new byte[sniffLen];
                                            if (sniffLen > 0) Buffer.BlockCopy(chunkData, sniffOffset, sniffBuf, 0, sniffLen);
                                            // The carved item's rating comes from this structural
                                            // check, not from CarvedFileEntry.Recovery, which is
                                            // fixed at Impossible.
                                            RecoveryPriority carvePrio = StructuralValidators.EvaluateCarvedRecovery(carveSig, deterministicSize, sniffBuf, sniffLen);

                                            // Names carry the absolute offset as at least eight
                                            // hex digits, for example carved_01A2B000.jpg, and
                                            // each extension gets its own virtual folder such as
                                            // \Carved\jpg.
                                            var carvedEntry = new CarvedFileEntry
                                            {
                                                Name = $"carved_{hit.Offset:X8}.{carveExt}",
                                                Path = $"\\Carved\\{carveExt}",
                                                Size = resolvedSize,
                                                RawByteOffset = hit.Offset,
                                                Meta = hit.SigId
                                            };

                                            batchItems.Add(new RecoverableItem
                                            {
                                                Entry = carvedEntry,
                                                Device = deviceToUse,
                                                Name = carvedEntry.Name,
                                                Size = FormatSize(carvedEntry.Size),
                                                Recovery = carvePrio.ToString(),
                                                Path = carvedEntry.Path
                                            });
                                        }
                                    }

                                    // Items are added in one UI call per chunk; the count is
                                    // copied first because the worker keeps changing foundCount.
                                    if (batchItems.Count > 0)
                                    {
                                        int totalFoundSnapshot = foundCount;
                                        Dispatcher.Invoke(() =>
                                        {
                                            foreach (var bItem in batchItems)
                                            {
                                                _items.Add(bItem);
                                            }
                                            StatusText.Text = $"Derin Tarama: {totalFoundSnapshot} dosya bulundu...";
                                        });
                                    }
                                }

                                if (processed + read >= total)
                                {
                                    processed = total;
                                }
                                else
                                {
                                    processed += Math.Max(1, read - 65536);
                                }

                                // total is positive here because the loop only runs while
                                // processed < total.
                                int percent = (int)((processed * 100) / total);
                                Dispatcher.Invoke(() =>
                                {
                                    ScanProgressBar.IsIndeterminate = false;
                                    ScanProgressBar.Value = percent;
                                });
                            }
                        }
                        finally
                        {
                            // Only the standalone carver created above is disposed here; the
                            // carvers created by the pipeline's factory are not released in this
                            // method.
                            carver.Dispose();
                        }
                    }

                    // The final message depends on whether cancellation was requested, so a
                    // stopped scan is told apart from a finished one.
                    Dispatcher.Invoke(() =>
                    {
                        if (_scanCts.IsCancellationRequested)
                        {
                            StatusText.Text = $"Tarama durduruldu. Toplam {foundCount} dosya bulundu.";
                        }
                        else
                        {
                            StatusText.Text = $"Tarama tamamlandi. Toplam {foundCount} silinmis dosya listelendi.";
                        }
                    });
                });
            }
            catch (Exception ex)
            {
                // Any error not handled earlier, including a failed non-image device open or a
                // parser exception, is shown in the error report window and the status line.
                ErrorReportWindow.ShowError(this, ex, "Scan_Engine", "Tarama Sırasında Hata Oluştu");
                StatusText.Text = "Tarama hatasi: " + ex.Message;
            }
            finally
            {
                // Runs on every exit path, including the early returns for access denial and for
                // imaging first.
                ScanButton.IsEnabled = true;
                PauseResumeButton.IsEnabled = false;
                CancelScanButton.IsEnabled = false;
                RecoverButton.IsEnabled = true;
                RecoverAllButton.IsEnabled = true;
                ScanProgressBar.IsIndeterminate = false;
                // Clears a pause left from this run so the next scan does not start blocked.
                _pauseEvent.Set(); // Duraklatma durumunu temizle
                // Imaging starts only after the buttons are restored; that handler then disables
                // them again for its own run.
                if (imageFirst) OnCreateDiskImageClicked(this, null!);
            }
        }

        private void OnPauseResumeClicked(object sender, RoutedEventArgs e)
        {
            // Pausing resets the event, so each scan loop blocks at its next Wait; resuming sets
            // it again.
            if (!_isPaused)
            {
                _pauseEvent.Reset();
                _isPaused = true;
                PauseResumeButton.Content = "▶️ Devam Et";
                StatusText.Text = "Tarama duraklatildi. Devam etmek icin 'Devam Et' butonuna tiklayin.";
            }
            else
            {
                _pauseEvent.Set();
                _isPaused = false;
                PauseResumeButton.Content = "⏸️ Duraklat";
                StatusText.Text = "Tarama devam ediyor...";
            }
        }

        private void OnCancelScanClicked(object sender, RoutedEventArgs e)
        {
            // The event is also set so a paused worker wakes, sees the cancellation and exits; the
            // scan's finally block handles the buttons afterwards.
            _scanCts?.Cancel();
            _pauseEvent.Set();
            CancelScanButton.IsEnabled = false;
            StatusText.Text = "Tarama durduruluyor, lutfen bekleyin...";
        }

        private async void OnSaveSessionClicked(object sender, RoutedEventArgs e)
        {
            // Saving needs at least one listed result.
            if (_items.Count == 0)
            {
                await ShowModernDialogAsync("Uyari", "Kaydedilecek taranmis dosya bulunamadi.");
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Tarama Oturumunu Kaydet",
                Filter = "WinRecovery Oturum Dosyasi (*.wrscan)|*.wrscan|Tum Dosyalar (*.*)|*.*",
                FileName = $"WinRecovery_Oturum_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    // The open device's name and size are preferred, falling back to the scanned
                    // combo label and 0 bytes when no device is open.
                    var session = new ScanSession
                    {
                        DeviceDisplayName = _currentDevice?.DisplayName ?? _scannedDriveLabel,
                        DeviceTotalBytes = _currentDevice?.TotalBytes ?? 0,
                        FileSystemName = _detectedFsName
                    };

                    foreach (var item in _items)
                    {
                        // Both parsed and carved entries are saved, since every scanned item
                        // carries an entry.
                        if (item.Entry != null)
                        {
                            session.Entries.Add(SerializableFileEntry.FromEntry(item.Entry));
                        }
                    }

                    ScanSessionManager.SaveSession(dlg.FileName, session);
                    await ShowModernDialogAsync("Basarili", $"Tarama oturumu basariyla kaydedildi:\n\n{dlg.FileName}\nToplam: {session.Entries.Count} dosya");
                }
                catch (Exception ex)
                {
                    ErrorReportWindow.ShowError(this, ex, "Session_Save", "Oturum Kaydedilirken Hata Oluştu");
                }
            }
        }

        private async void OnLoadSessionClicked(object sender, RoutedEventArgs e)
        {
            // The engine check comes first because loaded results can be previewed and recovered
            // right away.
            if (!await EnsureEngineSessionReadyAsync())
            {
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Onceden Kaydedilmis Tarama Oturumunu Ac",
                Filter = "WinRecovery Oturum Dosyasi (*.wrscan)|*.wrscan|Tum Dosyalar (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var session = ScanSessionManager.LoadSession(dlg.FileName);
                    // A null session or missing entry list counts as an invalid file, and the
                    // current results are kept.
                    if (session == null || session.Entries == null)
                    {
                        await ShowModernDialogAsync("Hata", "Oturum dosyasi gecersiz veya bos.");
                        return;
                    }

                    // Loaded results replace the current list instead of being merged with it.
                    _items.Clear();
                    _detectedFsName = session.FileSystemName ?? "Bilinmeyen";

                    foreach (var entry in session.Entries)
                    {
                        // Loaded entries are tied to whatever device is open now, possibly none,
                        // so preview and recovery read them from that device.
                        _items.Add(new RecoverableItem
                        {
                            Entry = entry,
                            Device = _currentDevice,
                            Name = entry.Name,
                            Size = FormatSize(entry.Size),
                            Recovery = entry.Recovery.ToString(),
                            Path = entry.Path
                        });
                    }

                    StatusText.Text = $"Oturum yuklendi: {session.Entries.Count} dosya ({session.CreatedAtString})";
                    await ShowModernDialogAsync("Oturum Yuklendi",
                        $"Tarama oturumu basariyla yuklendi!\n\nKaynak Surucu: {session.DeviceDisplayName ?? "Bilinmiyor"}\nDosya Sayisi: {session.Entries.Count}\nOturum Tarihi: {session.CreatedAtString}");
                }
                catch (Exception ex)
                {
                    ErrorReportWindow.ShowError(this, ex, "Session_Load", "Oturum Yüklenirken Hata Oluştu");
                }
            }
        }

        /// <summary>
        /// Images a lettered volume into a file chosen by the user, with its own device handle and
        /// token source, then offers to open the result as the current device.
        /// </summary>
        private async void OnCreateDiskImageClicked(object sender, RoutedEventArgs e)
        {
            if (!await EnsureEngineSessionReadyAsync())
            {
                return;
            }

            if (DriveComboBox.SelectedItem == null)
            {
                await ShowModernDialogAsync("Uyarı", "Lütfen imajı alınacak bir sürücü seçin.");
                return;
            }

            string selectedDevice = DriveComboBox.SelectedItem.ToString()!;
            string? driveLetter = null;

            // Only lettered drive entries can be imaged; an "[İmaj]" entry fails this check.
            if (selectedDevice.Length >= 2 && selectedDevice[1] == ':')
            {
                driveLetter = selectedDevice.Substring(0, 2);
            }
            else
            {
                await ShowModernDialogAsync("Hata", "Geçerli bir sürücü harfi tespit edilemedi.");
                return;
            }

            // İmaj kaydedilecek dosya seçimi
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Disk İmajının Kaydedileceği Konumu Seçin (Farklı Bir Disk Olmalıdır)",
                Filter = "Ham Disk İmajı (*.raw)|*.raw|Adli İmaj (*.dd)|*.dd|Disk İmajı (*.img)|*.img",
                FileName = $"DiskImaj_{driveLetter.TrimEnd(':')}_{DateTime.Now:yyyyMMdd_HHmmss}.raw"
            };

            if (dlg.ShowDialog() == true)
            {
                string path = @"\\.\" + driveLetter;
                IBlockDevice sourceDevice;
                try
                {
                    // A separate handle is opened for imaging, so _currentDevice stays as it is
                    // while the copy runs.
                    sourceDevice = new VolumeDevice(path);
                }
                catch (Exception ex)
                {
                    await ShowModernDialogAsync("Erişim Hatası", $"Sürücü açılamadı (Yönetici yetkisi gereklidir):\n{ex.Message}");
                    return;
                }

                // Pause stays disabled because imaging is not tied to _pauseEvent; only Cancel can
                // stop it.
                ScanButton.IsEnabled = false;
                PauseResumeButton.IsEnabled = false;
                CancelScanButton.IsEnabled = true;
                RecoverButton.IsEnabled = false;
                RecoverAllButton.IsEnabled = false;
                ScanProgressBar.IsIndeterminate = false;
                ScanProgressBar.Value = 0;
                StatusText.Text = $"Disk imajı alınıyor ({driveLetter} -> {System.IO.Path.GetFileName(dlg.FileName)})...";

                // The previous token source is replaced, so the Cancel button now stops this
                // imaging run.
                _scanCts?.Dispose();
                _scanCts = new CancellationTokenSource();

                // The Progress instance is created on the UI thread, so its callback is posted
                // back there and the Dispatcher.Invoke inside runs on that same thread.
                var progress = new Progress<int>(percent =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        ScanProgressBar.Value = percent;
                        StatusText.Text = $"İmaj Alınıyor: %{percent} ({driveLetter})...";
                    });
                });

                ImageCreationResult result;
                try
                {
                    // A new bad sector map is used for each image.
                    var badMap = new BadSectorMap();
                    result = await ForensicDiskImager.CreateImageAsync(sourceDevice, dlg.FileName, badMap, progress, _scanCts.Token);
                }
                finally
                {
                    // The source handle is released and the buttons restored whether imaging
                    // succeeds, fails or throws.
                    sourceDevice.Dispose();
                    ScanButton.IsEnabled = true;
                    CancelScanButton.IsEnabled = false;
                    RecoverButton.IsEnabled = true;
                    RecoverAllButton.IsEnabled = true;
                    ScanProgressBar.Value = 0;
                }

                // Only on success is the user offered to load the new image as the scan device.
                if (result.Success)
                {
                    StatusText.Text = $"İmaj alma tamamlandı: {FormatSize(result.TotalBytesWritten)}";
                    string successMsg = $"Adli Disk İmajı başarıyla oluşturuldu!\n\nKonum: {result.OutputPath}\nYazılan Boyut: {FormatSize(result.TotalBytesWritten)}\n" +
                                        (result.BadSectorCount > 0 ? $"Bozuk/Atlanan Sektör: {result.BadSectorCount} adet (Sıfır dolduruldu)\n\n" : "\n") +
                                        $"Bu imaj dosyasını şimdi doğrudan taramak için programa yüklemek ister misiniz?";

                    bool? loadImg = await ShowModernConfirmAsync("İmaj Başarıyla Alındı", successMsg);

                    if (loadImg == true)
                    {
                        LoadImageDeviceInternal(result.OutputPath);
                    }
                }
                else
                {
                    StatusText.Text = $"İmaj hatası: {result.ErrorMessage}";
                    await ShowModernDialogAsync("İmaj Başarısız", result.ErrorMessage);
                }
            }
        }

        private async void OnOpenDiskImageClicked(object sender, RoutedEventArgs e)
        {
            if (!await EnsureEngineSessionReadyAsync())
            {
                return;
            }

            var dlg = new Microsoft.Win32.OpenFileDialog
            {
                Title = "Taranacak Disk İmajını Aç",
                Filter = "Desteklenen İmajlar (*.raw;*.dd;*.img;*.vhd)|*.raw;*.dd;*.img;*.vhd|Tüm Dosyalar (*.*)|*.*"
            };

            if (dlg.ShowDialog() == true)
            {
                LoadImageDeviceInternal(dlg.FileName);
            }
        }

        /// <summary>
        /// Opens an image as the single current device and adds or reuses an "[İmaj]" combo entry
        /// pointing at it, so the next scan reads that file.
        /// </summary>
        private async void LoadImageDeviceInternal(string imagePath)
        {
            try
            {
                // The previous device is disposed first, since only one device is held at a time.
                // Listed results read from it can no longer be previewed or recovered, so they go
                // too.
                if (_currentDevice != null)
                {
                    IBlockDevice closed = _currentDevice;
                    _currentDevice.Dispose();
                    _currentDevice = null;
                    // Walks backwards so RemoveAt does not shift the items still to be checked.
                    for (int i = _items.Count - 1; i >= 0; i--) if (_items[i].Device == closed) _items.RemoveAt(i);
                }

                var imgDevice = new RawImageDevice(imagePath);
                _currentDevice = imgDevice;

                // The label includes the file name and size, for example "[İmaj] disk.raw (4.0
                // GB)".
                string imageItemLabel = $"[İmaj] {System.IO.Path.GetFileName(imagePath)} ({FormatSize(imgDevice.TotalBytes)})";

                bool exists = false;
                for (int i = 0; i < _driveOptions.Count; i++)
                {
                    // A match is made on the file name alone, so another image with the same name
                    // reuses that entry and is remapped to the new path.
                    if (_driveOptions[i]?.StartsWith($"[İmaj] {System.IO.Path.GetFileName(imagePath)}") == true)
                    {
                        _imagePaths[_driveOptions[i]] = imagePath;
                        DriveComboBox.SelectedIndex = i;
                        exists = true;
                        break;
                    }
                }

                if (!exists)
                {
                    _imagePaths[imageItemLabel] = imagePath;
                    // A new image entry goes to the top of the list and is selected, ready for the
                    // next scan.
                    _driveOptions.Insert(0, imageItemLabel);
                    DriveComboBox.SelectedIndex = 0;
                }

                StatusText.Text = $"Disk imajı yüklendi. 'Tara' butonuna basarak silinmiş dosyaları tarayabilirsiniz.";
                await ShowModernDialogAsync("İmaj Yüklendi",
                    $"Disk İmajı başarıyla bağlandı!\n\nDosya: {imagePath}\nBoyut: {FormatSize(imgDevice.TotalBytes)}\n\n" +
                    $"Şimdi 'Tara' butonuna tıklayarak imaj içerisindeki silinmiş veya hasarlı dosyaları kurtarabilirsiniz.");
            }
            catch (Exception ex)
            {
                ErrorReportWindow.ShowError(this, ex, "DiskImage_Load", "Disk İmajı Açılamadı");
            }
        }

        private async void OnRecoverClicked(object sender, RoutedEventArgs e)
        {
            var selectedItems = new List<RecoverableItem>();
            // Collects every selected row that has an entry; Ctrl or Shift multi-selection
            // recovers several files in one run.
            foreach (var selected in ResultsGrid.SelectedItems)
            {
                if (selected is RecoverableItem item && item.Entry != null)
                {
                    selectedItems.Add(item);
                }
            }

            if (selectedItems.Count == 0)
            {
                await ShowModernDialogAsync("Uyari", "Lutfen kurtarmak istediginiz bir veya daha fazla dosya secin.\n(Ctrl veya Shift ile coklu secim yapabilirsiniz)");
                return;
            }

            // The recovery runs as async void and is not awaited, so this handler returns at once.
            ExecuteRecovery(selectedItems);
        }

        private async void OnRecoverAllClicked(object sender, RoutedEventArgs e)
        {
            // Uses the underlying list, so rows hidden by the search or category filter are
            // recovered too.
            var allItems = _items.Where(i => i.Entry != null).ToList();
            if (allItems.Count == 0)
            {
                await ShowModernDialogAsync("Uyari", "Kurtarilacak dosya bulunamadi.");
                return;
            }

            // Bulk recovery always asks first and shows the number of files.
            var confirm = await ShowModernConfirmAsync("Toplu Kurtarma Onayi", $"Listedeki tum {allItems.Count} dosyayi kurtarmak istiyor musunuz?");
            if (confirm == true)
            {
                ExecuteRecovery(allItems);
            }
        }

        /// <summary>
        /// Writes each item to a dated subfolder of a chosen directory, one file after another on a
        /// worker thread, then shows a summary report and opens the folder.
        /// </summary>
        private async void ExecuteRecovery(List<RecoverableItem> itemsToRecover)
        {
            if (!await EnsureEngineSessionReadyAsync())
            {
                return;
            }

            // Kurtarılan dosyaların yazılacağı hedef klasör seçimi
            using var dialog = new System.Windows.Forms.FolderBrowserDialog();
            // The dialog is a Windows Forms control and is disposed by the using declaration when
            // the method ends.
            dialog.Description = "Kurtarilan dosyalarin kaydedilecegi hedef klasoru secin (Kaynak surucuden farkli olmalidir):";
            dialog.ShowNewFolderButton = true;

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            string targetDir = dialog.SelectedPath;
            // One subfolder per calendar day, so recoveries made on the same day share it.
            string dayFolderName = $"WinRecoveryPro_{DateTime.Now:yyyyMMdd}";
            targetDir = System.IO.Path.Combine(targetDir, dayFolderName);

            if (!System.IO.Directory.Exists(targetDir))
            {
                System.IO.Directory.CreateDirectory(targetDir);
            }

            ScanButton.IsEnabled = false;
            RecoverButton.IsEnabled = false;
            RecoverAllButton.IsEnabled = false;
            ScanProgressBar.IsIndeterminate = false;
            ScanProgressBar.Minimum = 0;
            // The progress bar counts files during recovery; the finally block resets it to a 0 to
            // 100 scale for scans.
            ScanProgressBar.Maximum = itemsToRecover.Count;
            ScanProgressBar.Value = 0;

            int successCount = 0;
            int zeroWarningCount = 0;
            int filesWithZeroedSectors = 0;
            int totalZeroedSectors = 0;
            int failCount = 0;
            string? firstError = null;

            try
            {
                await Task.Run(() =>
                {
                    // Files are recovered in list order; each failure is counted and does not stop
                    // the rest.
                    for (int i = 0; i < itemsToRecover.Count; i++)
                    {
                        var item = itemsToRecover[i];
                        int currentIdx = i + 1;
                        
                        Dispatcher.Invoke(() =>
                        {
                            ScanProgressBar.Value = currentIdx;
                            StatusText.Text = $"Kurtariliyor ({currentIdx} / {itemsToRecover.Count}): {item.Name}";
                        });


                        try
                        {
                            // Items loaded from a session may have no device of their own, so the
                            // current device is used for them.
                            IBlockDevice device = item.Device ?? _currentDevice!;

                            // Kayit oncesi sektor haritasi incelemesi (silinen/uzerine yazilmis/TRIM edilmis alanlarin tespiti)
                            // Bos kaynak imajlarda (0x00 doldurulmus) bile sektor sektor 0x00 okunan tum alanlar
                            // "uzerine yazilmis bolge -> adli imaj" olarak yeniden derecelendirilir.
                            double zeroRatio = VolumeGeometry.GetZeroFilledRatio(device, item.Entry);
                            // Unlike the scan, every item with any zero-filled data is re-rated
                            // here, whatever its earlier rating: 0.99 or more gives Likely, less
                            // gives Maybe.
                            if (zeroRatio > 0)
                            {
                                item.Recovery = (zeroRatio >= 0.99
                                        ? RecoveryPriority.Likely
                                        : RecoveryPriority.Maybe).ToString();
                                zeroWarningCount++;
                            }

                            // The hash and count of zero-filled sectors are kept on the item so an
                            // exported report can include them.
                            RecoveryEngine.RecoverFile(item.Entry, device, targetDir, true, null, out string actualSha, out int zeroed);
                            item.Sha256 = actualSha;
                            item.ZeroedSectorCount = zeroed;
                            if (zeroed > 0)
                            {
                                filesWithZeroedSectors++;
                                totalZeroedSectors += zeroed;
                            }
                            successCount++;
                        }
                        catch (Exception ex)
                        {
                            failCount++;
                            // Only the first error message is kept for the report, no matter how
                            // many files fail.
                            if (firstError == null)
                            {
                                firstError = ex.Message;
                            }
                        }
                    }
                });
            }
            finally
            {
                // Tablonun canlı olarak 0x00 doluluk rozetlerini yansıtabilmesi için UI'ı tazele
                if (zeroWarningCount > 0)
                {
                    // RecoverableItem raises no change notifications, so the grid is refreshed to
                    // show the new ratings.
                    ResultsGrid.Items.Refresh();
                }
                ScanButton.IsEnabled = true;
                RecoverButton.IsEnabled = true;
                RecoverAllButton.IsEnabled = true;
                ScanProgressBar.Maximum = 100;
                ScanProgressBar.Value = 0;
            }

            StatusText.Text = $"Kurtarma tamamlandi. {successCount} dosya kurtarildi" +
                              (zeroWarningCount > 0 ? $" ({zeroWarningCount} dosya 0x00/TRIM bolgeleri iceriyor)." : ".");

            // Warning and failure lines appear only when their counts are non-zero; the target
            // folder is always listed.
            string reportMsg = $"Toplu kurtarma islemi tamamlandi!\n\nBasarili: {successCount} dosya\n" +
                (zeroWarningCount > 0 ? $"Uyari (0x00 / TRIM bolgesi iceren): {zeroWarningCount} dosya (adli butunluk icin yazildi)\n" : string.Empty) +
                (totalZeroedSectors > 0 ? $"Uyari: {filesWithZeroedSectors} dosyada toplam {totalZeroedSectors} okunamayan sektor 0x00 ile dolduruldu.\n" : string.Empty) +
                (failCount > 0 ? $"Basarisiz: {failCount} dosya{(!string.IsNullOrEmpty(firstError) ? $" ({firstError})" : string.Empty)}\n" : string.Empty) +
                $"Konum: {targetDir}";

            await ShowModernDialogAsync("Kurtarma Raporu", reportMsg);

            try
            {
                // Opening the folder in Explorer is optional; any failure here is ignored.
                Process.Start("explorer.exe", targetDir);
            }
            catch { }
        }

        private void OnResultCategoryChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyResultsFilter();
        }

        private void OnSearchTextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyResultsFilter();
        }

        /// <summary>
        /// Rebuilds the filter of the default view shared with ResultsGrid from the search text and
        /// category; with both empty the filter is removed entirely.
        /// </summary>
        private void ApplyResultsFilter()
        {
            var view = CollectionViewSource.GetDefaultView(_items);
            if (view == null) return;

            string query = SearchBox?.Text?.Trim() ?? string.Empty;
            int catIdx = ResultCategoryComboBox?.SelectedIndex ?? 0;
            // Indexes 0 to 5 are cast to FileCategory; any other index, including -1, means All.
            FileCategory selectedCategory = (catIdx >= 0 && catIdx <= 5) ? (FileCategory)catIdx : FileCategory.All;

            if (string.IsNullOrEmpty(query) && selectedCategory == FileCategory.All)
            {
                view.Filter = null;
                return;
            }

            view.Filter = obj =>
            {
                // With a filter active, rows are shown only when the category matches by name and
                // the query, if any, occurs in the name or path without regard to case.
                if (obj is not RecoverableItem item) return false;

                if (selectedCategory != FileCategory.All && !FileCategoryHelper.MatchesCategory(item.Name, selectedCategory))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(query))
                {
                    // For example the query "jpg" matches both carved_00001000.jpg and the path
                    // \Carved\jpg.
                    bool matchName = (item.Name?.IndexOf(query, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
                    bool matchPath = (item.Path?.IndexOf(query, StringComparison.OrdinalIgnoreCase) ?? -1) >= 0;
                    if (!matchName && !matchPath) return false;
                }

                return true;
            };
        }

        /// <summary>
        /// Writes every listed row with an entry to CSV or HTML; hash and zero-sector values are
        /// filled only for items recovered in this session.
        /// </summary>
        private async void OnExportReportClicked(object sender, RoutedEventArgs e)
        {
            if (_items.Count == 0)
            {
                await ShowModernDialogAsync("Uyari", "Disa aktarilacak tarama sonucu bulunamadi.");
                return;
            }

            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Tarama Raporunu Kaydet",
                Filter = "CSV Dosyasi (*.csv)|*.csv|HTML Raporu (*.html)|*.html",
                FileName = $"WinRecovery_Rapor_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dlg.ShowDialog() == true)
            {
                try
                {
                    var reportRows = new List<RecoveryReportRow>();
                    foreach (var item in _items)
                    {
                        if (item.Entry != null)
                        {
                            reportRows.Add(new RecoveryReportRow
                            {
                                Entry = item.Entry,
                                Sha256 = item.Sha256,
                                ZeroedSectorCount = item.ZeroedSectorCount
                            });
                        }
                    }

                    // A .html extension selects the HTML writer; any other extension writes CSV.
                    string ext = System.IO.Path.GetExtension(dlg.FileName).ToLowerInvariant();
                    if (ext == ".html")
                    {
                        HtmlReportWriter.Write(dlg.FileName, reportRows);
                    }
                    else
                    {
                        CsvReportWriter.Write(dlg.FileName, reportRows);
                    }

                    await ShowModernDialogAsync("Basarili", $"Rapor basariyla kaydedildi:\n{dlg.FileName}");
                }
                catch (Exception ex)
                {
                    await ShowModernDialogAsync("Hata", $"Rapor olusturulurken hata olustu: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Fills the preview panel for the selected row: a hex dump of the first 1024 bytes, plus
        /// image or text decoding chosen by extension, all read on worker tasks.
        /// </summary>
        private async void OnResultSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // With no row selected, every preview field goes back to its placeholder.
            if (ResultsGrid.SelectedItem is not RecoverableItem item || item.Entry == null)
            {
                PreviewFileNameText.Text = "Dosya secilmedi";
                PreviewSignatureText.Text = "Imza: -";
                PreviewStatusText.Text = "Durum: -";
                HexPreviewTextBox.Text = "Tablodan bir dosya seciniz.";
                TextPreviewTextBox.Text = "Tablodan bir dosya seciniz.";
                PreviewImageView.Source = null;
                ImagePlaceholderText.Visibility = Visibility.Visible;
                ImagePlaceholderText.Text = "Tablodan bir dosya seciniz.";
                return;
            }

            PreviewFileNameText.Text = $"{item.Name} ({item.Size})";
            PreviewSignatureText.Text = "Okunuyor...";
            PreviewStatusText.Text = "Durum: Sektorler cozuluyor...";

            // The item's own device is preferred; the current device is the fallback for
            // session-loaded items.
            IBlockDevice? device = item.Device ?? _currentDevice;
            if (device == null)
            {
                HexPreviewTextBox.Text = "Cihaz baglantisi bulunamadi.";
                TextPreviewTextBox.Text = "Cihaz baglantisi bulunamadi.";
                PreviewImageView.Source = null;
                ImagePlaceholderText.Visibility = Visibility.Visible;
                ImagePlaceholderText.Text = "Cihaz baglantisi bulunamadi.";
                return;
            }

            try
            {
                var hexTask = Task.Run(() => HexPreviewEngine.GeneratePreview(item.Entry, device, 1024));

                // Görsel ve metin önizleme motorları paralel yüklenir
                bool isImageExt = ImagePreviewEngine.IsSupportedImageExtension(item.Name) || ImagePreviewEngine.IsSupportedImageExtension(item.Path);
                bool isTextExt = TextPreviewEngine.IsSupportedTextExtension(item.Name) || TextPreviewEngine.IsSupportedTextExtension(item.Path);

                // Image and text decoding start only for supported extensions, checked on both
                // name and path; otherwise an already-finished null task stands in.
                var imageTask = isImageExt ? Task.Run(() => ImagePreviewEngine.GenerateImagePreview(item.Entry, device)) : Task.FromResult<ImagePreviewResult?>(null);
                var textTask = isTextExt ? Task.Run(() => TextPreviewEngine.GenerateTextPreview(item.Entry, device)) : Task.FromResult<TextPreviewResult?>(null);

                await Task.WhenAll(hexTask, imageTask, textTask);
                // A later selection has started its own preview, so this one is dropped.
                if (ResultsGrid.SelectedItem != item) return;

                // These awaits complete at once, because WhenAll has already waited for all three
                // tasks.
                PreviewResult result = await hexTask;
                ImagePreviewResult? imageResult = await imageTask;
                TextPreviewResult? textResult = await textTask;

                if (result.Success)
                {
                    PreviewSignatureText.Text = $"Imza: {result.HeaderSignature}";
                    if (result.IsZeroFilled)
                    {
                        PreviewStatusText.Text = "Durum: [UYARI] Sektorler 0x00 ile dolu (Ezilmis Veri)";
                        PreviewStatusText.Foreground = System.Windows.Media.Brushes.Red;
                    }
                    else
                    {
                        PreviewStatusText.Text = $"Durum: [OK] {result.BytesRead} bayt okundu (Saglam Veri)";
                        PreviewStatusText.Foreground = System.Windows.Media.Brushes.Green;
                    }

                    HexPreviewTextBox.Text = result.HexDump;
                }
                else
                {
                    PreviewSignatureText.Text = "Imza: Bilinmiyor";
                    PreviewStatusText.Text = $"Hata: {result.ErrorMessage}";
                    PreviewStatusText.Foreground = System.Windows.Media.Brushes.OrangeRed;
                    HexPreviewTextBox.Text = $"Onizleme basarisiz:\n{result.ErrorMessage}";
                }

                // Görsel (Image) Render Kısmı
                if (isImageExt)
                {
                    System.Windows.Media.Imaging.BitmapImage? bitmap = null;

                    if (imageResult != null && imageResult.Success && imageResult.ImageData != null && imageResult.ImageData.Length > 0)
                    {
                        try
                        {
                            // OnLoad caching decodes the whole image during EndInit, so the memory
                            // stream can be disposed right away; Freeze makes the bitmap
                            // read-only.
                            using var ms = new System.IO.MemoryStream(imageResult.ImageData);
                            var bmpImage = new System.Windows.Media.Imaging.BitmapImage();
                            bmpImage.BeginInit();
                            bmpImage.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                            bmpImage.StreamSource = ms;
                            bmpImage.EndInit();
                            bmpImage.Freeze();
                            bitmap = bmpImage;
                        }
                        catch
                        {
                            bitmap = null;
                        }
                    }

                    if (bitmap != null)
                    {
                        PreviewImageView.Source = bitmap;
                        ImagePlaceholderText.Visibility = Visibility.Collapsed;
                        // An image extension always switches to the image tab, whether decoding
                        // worked or not, so the outcome is visible.
                        PreviewTabControl.SelectedItem = ImagePreviewTab;
                    }
                    else
                    {
                        PreviewImageView.Source = null;
                        ImagePlaceholderText.Visibility = Visibility.Visible;
                        string errMsg = imageResult?.ErrorMessage ?? "Görsel çözümlenemedi (Bozuk veya ezilmiş format)";
                        ImagePlaceholderText.Text = $"⚠️ Görsel içeriği bozuk veya ezilmiş.\n({errMsg})\n\nDetaylı inceleme için 'Hex / ASCII' sekmesine geçebilirsiniz.";
                        PreviewTabControl.SelectedItem = ImagePreviewTab;
                    }

                    TextPreviewTextBox.Text = "Seçilen dosya bir görsel formatıdır.";
                }
                else if (isTextExt)
                {
                    PreviewImageView.Source = null;
                    ImagePlaceholderText.Visibility = Visibility.Visible;
                    ImagePlaceholderText.Text = "Seçilen dosya bir metin belgesidir.";

                    if (textResult != null && textResult.Success)
                    {
                        TextPreviewTextBox.Text = textResult.Content;
                        // A readable text file replaces the hex status line with its encoding and
                        // line count.
                        PreviewStatusText.Text = $"Durum: [OK] {textResult.EncodingName} ({textResult.LineCount} satır)";
                        PreviewStatusText.Foreground = System.Windows.Media.Brushes.Green;
                        PreviewTabControl.SelectedItem = TextPreviewTab;
                    }
                    else
                    {
                        string errMsg = textResult?.ErrorMessage ?? "Metin çözümlenemedi";
                        TextPreviewTextBox.Text = $"⚠️ Metin içeriği okunamadı:\n{errMsg}";
                        PreviewTabControl.SelectedItem = TextPreviewTab;
                    }
                }
                else
                {
                    PreviewImageView.Source = null;
                    ImagePlaceholderText.Visibility = Visibility.Visible;
                    ImagePlaceholderText.Text = "Seçilen dosya bir görsel değil.\nHam sektör verilerini 'Hex / ASCII' sekmesinden inceleyebilirsiniz.";
                    TextPreviewTextBox.Text = "Seçilen dosya metin formatında değil. İkili ham içeriği 'Hex / ASCII' sekmesinden inceleyebilirsiniz.";
                    // Other file types open the hex tab, the only view that applies to them.
                    PreviewTabControl.SelectedItem = HexPreviewTab;
                }
            }
            catch (Exception ex)
            {
                // Errors from an earlier selection are dropped so they do not overwrite the
                // current preview.
                if (ResultsGrid.SelectedItem != item) return;
                HexPreviewTextBox.Text = $"Onizleme hatasi: {ex.Message}";
                TextPreviewTextBox.Text = $"Onizleme hatasi: {ex.Message}";
                PreviewImageView.Source = null;
                ImagePlaceholderText.Visibility = Visibility.Visible;
                ImagePlaceholderText.Text = $"Önizleme yüklenirken hata oluştu: {ex.Message}";
            }
        }

        private void OnTogglePreviewClicked(object sender, RoutedEventArgs e)
        {
            // Toggles the preview column between collapsed and 380 pixels wide.
            if (PreviewColumn.Width.Value > 0)
            {
                PreviewColumn.Width = new GridLength(0);
                TogglePreviewButton.Content = "👁️";
                TogglePreviewButton.ToolTip = "Onizleme panelini ac";
            }
            else
            {
                PreviewColumn.Width = new GridLength(380);
                TogglePreviewButton.Content = "✕";
                TogglePreviewButton.ToolTip = "Onizleme panelini gizle";
            }
        }

        /// <summary>CarvedFileEntry: Derin taramada bulunan carve hit'leri için hafif dosya girişi.</summary>
        private sealed class CarvedFileEntry : IExtendedFileEntry
        {
            public string Name { get; set; }
            public string Path { get; set; }
            public FileSystemEntryKind Kind => FileSystemEntryKind.File;
            public long Size { get; set; }
            public bool Deleted => true;
            /// <summary>
            /// Always Impossible; the rating shown for a carved item is stored separately in
            /// RecoverableItem.Recovery.
            /// </summary>
            public RecoveryPriority Recovery => RecoveryPriority.Impossible;
            public long ClusterStart => -1;
            /// <summary>
            /// For carved entries this holds the signature id of the hit.
            /// </summary>
            public long Meta { get; set; }
            public FileTimes Dates => new FileTimes(null, null, null);
            /// <summary>
            /// Carved entries have no extent list; their data is located only by RawByteOffset and
            /// Size.
            /// </summary>
            public IReadOnlyList<DataExtent> Extents => null!;
            public byte[]? ResidentData => null;
            /// <summary>
            /// Absolute device offset of the signature hit that produced this entry.
            /// </summary>
            public long? RawByteOffset { get; set; }
        }

        public sealed class RecoverableItem
        {
            /// <summary>
            /// One grid row; its properties raise no change notifications, so updates appear only
            /// after ResultsGrid.Items.Refresh.
            /// </summary>
            public IFileEntry? Entry { get; set; }
            /// <summary>
            /// The device this row was read from, used before _currentDevice for preview and
            /// recovery.
            /// </summary>
            public IBlockDevice? Device { get; set; }
            public string Name { get; set; }
            public string Size { get; set; }
            /// <summary>
            /// Rating as text; the scan and the recovery pass both overwrite it with a
            /// RecoveryPriority name.
            /// </summary>
            public string Recovery { get; set; }
            public string Path { get; set; }
            public string Sha256 { get; set; }
            public int ZeroedSectorCount { get; set; }
        }

        private sealed class LanguageOption
        {
            public LanguageOption(string code, string displayName)
            {
                Code = code;
                DisplayName = displayName;
            }

            public string Code { get; }
            public string DisplayName { get; }
            /// <summary>
            /// The combo shows the display name; the code is what gets applied and saved.
            /// </summary>
            public override string ToString() => DisplayName;
        }
    }
}
