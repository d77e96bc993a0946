/*
 * Main window of the PDF tool suite: it opens each tool as a modal dialog behind a plan check,
 * shows the current plan and daily usage, and runs an optional in-place update. The full
 * constructor takes the update checker, the Pro test, the restore routine and the result display,
 * so callers can replace them; the parameterless constructor wires the static LicenseManager.
 * After the first render it checks once for a newer version and shows a banner, and Update Now
 * runs InstallerUpdateFlow under a cancellation source linked to the window's own. License refresh
 * runs on Loaded and on a 15-minute timer, and shares busy flags with Restore Pro so the two never
 * overlap. Closing cancels pending work and sets a flag that later callbacks test before touching
 * controls.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Windows;
using System.Windows.Automation;

namespace SynoDex;

public partial class MainWindow : Window
{
    private readonly UpdateChecker updateChecker;
    /// <summary>
    /// Set only when a check finds a newer version; DownloadUpdateAsync does nothing while it is
    /// null.
    /// </summary>
    private System.Version? availableUpdate;
    /// <summary>
    /// Non-null exactly while a download runs: it blocks a second start and turns the Later button
    /// into Cancel.
    /// </summary>
    private System.Threading.CancellationTokenSource? updateDownloadCancellation;
    /// <summary>
    /// Set when the window closes; progress, error and cleanup code test it so they stop writing to
    /// a closed window's controls.
    /// </summary>
    private bool updateWindowClosed;
    private readonly Func<bool> isPro;
    private readonly Func<Task<bool>> restorePro;
    private readonly Action<Window, bool> showRestoreResult;
    /// <summary>
    /// The refresh and restore flags are each checked by the other's entry point, so a timer
    /// refresh and a Restore Pro request never run at the same time.
    /// </summary>
    private bool refreshingLicense;
    private bool restoringLicense;

    /// <summary>
    /// Default wiring: a real update checker, a page opener that does nothing, and the static
    /// LicenseManager members.
    /// </summary>
    public MainWindow()
    : this(new UpdateChecker(), _ => { }, () => LicenseManager.IsPro, LicenseManager.RestoreAsync, ShowRestoreResult)
    {
    }

    internal MainWindow(UpdateChecker updateChecker, Action<Uri> openUpdatePage)
        : this(updateChecker, openUpdatePage, () => LicenseManager.IsPro, LicenseManager.RestoreAsync, ShowRestoreResult)
    {
    }

    /// <summary>
    /// Every dependency must be non-null; a null throws ArgumentNullException before any control is
    /// created.
    /// </summary>
    internal MainWindow(
        UpdateChecker updateChecker,
        Action<Uri> openUpdatePage,
        Func<bool> isPro,
        Func<Task<bool>> restorePro,
        Action<Window, bool> showRestoreResult)
    {
        ArgumentNullException.ThrowIfNull(updateChecker);
        ArgumentNullException.ThrowIfNull(openUpdatePage);
        ArgumentNullException.ThrowIfNull(isPro);
        ArgumentNullException.ThrowIfNull(restorePro);
        ArgumentNullException.ThrowIfNull(showRestoreResult);
        this.updateChecker = updateChecker;
        this.isPro = isPro;
        this.restorePro = restorePro;
        this.showRestoreResult = showRestoreResult;
        InitializeComponent();
        var assemblyVersion = typeof(MainWindow).Assembly.GetName().Version
            ?? new System.Version(0, 0, 0, 0);
        InstalledVersionText.Text = "Version " + assemblyVersion.ToString(3);
        // Sets the plan text before the first license refresh finishes, using whatever isPro
        // returns at this point.
        UpdateLicenseUi();
        Loaded += MainWindow_Loaded;
        ContentRendered += MainWindow_ContentRendered;
        // The timer reuses the Loaded handler, so each 15-minute tick refreshes the license
        // exactly as loading does.
        licenseTimer.Tick += MainWindow_Loaded;
        Closed += (_, _) =>
        {
            // The closed flag is set before cancelling, so any handler that runs because of the
            // cancellation already sees the window as closed.
            updateWindowClosed = true;
            updateDownloadCancellation?.Cancel();
            licenseTimer.Stop();
            updateCheckCancellation.Cancel();
        };
        UpdateStorage.CleanupExpired();
    }

    private async void MainWindow_ContentRendered(object? sender, EventArgs e)
    {
        // Unsubscribing first keeps the update check to a single run for this window.
        ContentRendered -= MainWindow_ContentRendered;
        await CheckForUpdateOnceAsync();
    }

    private readonly System.Windows.Threading.DispatcherTimer licenseTimer = new()
    {
        Interval = TimeSpan.FromMinutes(15)
    };

    /// <summary>
    /// Internal and settable, like the eligibility check and shutdown action below, so the update
    /// path can be replaced without touching the click handlers.
    /// </summary>
    internal UpdateFlow InstallerUpdateFlow { get; set; } = new(
        new UpdateDownloadService(trustRequestedRelease: true),
        new UpdateHandoff(trustRequestedProcess: true));

    internal Func<(bool Eligible, string Reason)> UpdateEligibility { get; set; } = () =>
        (UpdateInstallEligibility.IsEligible(AppContext.BaseDirectory, out var reason), reason);

    internal Action UpdateShutdown { get; set; } = () => Application.Current.Shutdown();

    private readonly System.Threading.CancellationTokenSource updateCheckCancellation = new();

    /// <summary>
    /// Any outcome other than a found update ends silently: no result, cancellation, or any
    /// exception leaves the banner hidden and availableUpdate null.
    /// </summary>
    internal async Task CheckForUpdateOnceAsync()
    {
        try
        {
            var installedVersion = typeof(MainWindow).Assembly.GetName().Version
                ?? new System.Version(0, 0, 0, 0);
            var result = await updateChecker.CheckOnceAsync(installedVersion, updateCheckCancellation.Token);
            // The token is cancelled when the window closes, so a result that arrives after
            // closing is dropped instead of written to the banner.
            if (result is null || updateCheckCancellation.IsCancellationRequested) return;

            UpdateVersionText.Text = "AlveFen " + result.Version.ToString(3) + " is available.";
            availableUpdate = result.Version;
            UpdateBanner.Visibility = Visibility.Visible;
        }
        catch (Exception)
        {
            // Never disrupt editing when the update service is unavailable.
        }
    }

    private async void DownloadUpdate_Click(object sender, RoutedEventArgs e)
    {
        await DownloadUpdateAsync();
    }

    internal async Task DownloadUpdateAsync()
    {
        // Clicking while a download is running, or with no update found, is ignored.
        if (availableUpdate is null || updateDownloadCancellation is not null) return;

        var eligibility = UpdateEligibility();
        if (!eligibility.Eligible)
        {
            // When installation is not allowed, the reason replaces the banner text and nothing is
            // downloaded; the buttons stay as they were.
            UpdateVersionText.Text = eligibility.Reason;
            return;
        }

        // Linked to the update-check source, which Closed cancels, so closing the window also
        // cancels the download; the using disposes it when the method ends.
        using var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(updateCheckCancellation.Token);
        updateDownloadCancellation = cancellation;
        DownloadUpdateButton.IsEnabled = false;
        UpdateLaterButton.Content = "Cancel";
        AutomationProperties.SetName(UpdateLaterButton, "Cancel update download");
        // Disabling the tool area stops tool dialogs from opening while the update runs.
        ToolScroll.IsEnabled = false;
        UpdateProgress.Visibility = Visibility.Visible;
        UpdateProgress.Value = 0;
        try
        {
            var installedVersion = typeof(MainWindow).Assembly.GetName().Version!;
            var progress = new System.Progress<int>(percent =>
            {
                // Progress reports are posted to the UI thread and can arrive after this run has
                // ended; finally sets the field to null, so comparing it with this run's source
                // drops those late reports.
                if (updateWindowClosed || updateDownloadCancellation != cancellation) return;
                UpdateProgress.Value = percent;
                // A report of 42 shows "Downloading update: 42%"; 100 switches to the verification
                // message.
                UpdateVersionText.Text = percent < 100
                ? $"Downloading update: {percent}%"
                : "Verifying update and preparing setup…";
            });
            // The predicate passed here is true only while the window is open, no owned dialog is
            // showing, and cancellation has not been requested.
            await InstallerUpdateFlow.RunAsync(installedVersion,
                availableUpdate,
                progress,
                () => !updateWindowClosed
                    && OwnedWindows.Count == 0
                    && !cancellation.IsCancellationRequested,
                UpdateShutdown,
                cancellation.Token);
        }
        catch (OperationCanceledException)
        {
            // Reached by the Cancel button, by closing the window, or by any cancellation the flow
            // raises itself; the message is skipped once the window is closed.
            if (!updateWindowClosed)
                UpdateVersionText.Text =
                    "Update cancelled or timed out. AlveFen has not been changed. Select Update Now to retry.";
        }
        catch (Exception ex)
        {
            if (!updateWindowClosed)
                UpdateVersionText.Text = "Update could not start. " + ex.Message +
                                         " Your installation has not been changed. You can retry.";
        }
        finally
        {
            // Clearing the field first lets Later hide the banner again and lets a retry start;
            // the controls are restored only while the window is still open.
            updateDownloadCancellation = null;
            if (!updateWindowClosed)
            {
                DownloadUpdateButton.IsEnabled = true; UpdateLaterButton.Content = "Later";
                AutomationProperties.SetName(UpdateLaterButton, "Later");
                ToolScroll.IsEnabled = true; UpdateProgress.Visibility = Visibility.Collapsed;
            }
        }
    }

    private void UpdateLater_Click(object sender, RoutedEventArgs e)
    {
        // During a download this button acts as Cancel: it only signals the token, and
        // DownloadUpdateAsync's finally block puts the labels back.
        if (updateDownloadCancellation is not null)
        {
            updateDownloadCancellation.Cancel();
            return;
        }
        UpdateBanner.Visibility = Visibility.Collapsed;
    }

    private async void MainWindow_Loaded(object sender, EventArgs e)
    {
        // Ignores a tick or load that arrives while a refresh or restore is still running, so slow
        // refreshes do not pile up.
        if (refreshingLicense || restoringLicense) return;
        refreshingLicense = true;
        licenseTimer.Start();
        try
        {
            await LicenseManager.RefreshAsync();
        }
        finally
        {
            refreshingLicense = false;
        }
        // Runs only after RefreshAsync completes without throwing, because it sits after the
        // try/finally.
        UpdateLicenseUi();
    }

    private void UpdateLicenseUi()
    {
        if (isPro())
        {
            PlanStatusText.Text = "AlveFen Pro ✓ — Unlimited";
            UpgradeButton.Content = "Manage Subscription";
            RestoreProButton.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Free users see the count from UsageManager, for example "2 uses remaining today".
            var remaining = UsageManager.GetRemainingToday();
            PlanStatusText.Text = $"AlveFen Free — {remaining} uses remaining today";
            UpgradeButton.Content = "Upgrade to Pro — $24/year";
            RestoreProButton.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Returns true for Pro or when free uses remain; otherwise it offers the upgrade, and returns
    /// false whether or not the user accepts, so the tool does not open.
    /// </summary>
    private bool CanOpenTool()
    {
        if (isPro()) return true;
        if (UsageManager.CanUse()) return true;

        var result = MessageBox.Show(
            "You have used all 3 free operations today.\n\nUpgrade to AlveFen Pro for unlimited use.",
            "AlveFen Free Limit",
            MessageBoxButton.YesNo,
            MessageBoxImage.Information);

        if (result == MessageBoxResult.Yes)
            Upgrade_Click(UpgradeButton, new RoutedEventArgs());

        return false;
    }

    private void Upgrade_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Pro users get only an information box here; no checkout is started.
            if (isPro())
            {
                MessageBox.Show(this,
                    "Use the subscription-management link in your payment receipt, or contact info@pdftools.example. This does not start another purchase.",
                    "Manage Subscription",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // The checkout address is built from the device id and opened with shell execute,
            // which hands it to the default browser; any failure, including building the address,
            // ends in the error box below.
            string deviceId = DeviceManager.GetDeviceId();
            var url = DesktopLicensing.Checkout(deviceId);

            Process.Start(new ProcessStartInfo
            {
                FileName = url.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "Unable to open the AlveFen payment page.\n\n" + ex.Message,
                "AlveFen",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private async void RestorePro_Click(object sender, RoutedEventArgs e)
    {
        await RestoreProFromUiAsync();
    }

    internal async Task RestoreProFromUiAsync()
    {
        // Does nothing while a refresh or restore is running or when already Pro; both license
        // buttons are disabled until it finishes.
        if (restoringLicense || refreshingLicense || isPro()) return;
        restoringLicense = true;
        RestoreProButton.IsEnabled = false;
        UpgradeButton.IsEnabled = false;
        RestoreProButton.Content = "Restoring…";
        bool restored = false;
        try
        {
            restored = await restorePro();
            UpdateLicenseUi();
        }
        catch
        {
            // A failing restore leaves restored false, but the plan text is still refreshed.
            UpdateLicenseUi();
        }
        finally
        {
            restoringLicense = false;
            RestoreProButton.IsEnabled = true;
            UpgradeButton.IsEnabled = true;
            RestoreProButton.Content = "Restore Pro";
        }
        // The result box is shown after the buttons are re-enabled, outside the try, so it appears
        // for success, failure and exceptions alike.
        showRestoreResult(this, restored);
    }

    private static void ShowRestoreResult(Window owner, bool restored)
    {
        // Passing the owner makes the box modal to the main window.
        MessageBox.Show(owner,
            restored
                ? "Your existing AlveFen Pro licence was restored on this device. No new purchase was created."
                : "AlveFen could not restore an eligible Pro licence for this device. No purchase was created. If Windows was reinstalled or this is a replacement computer, contact support@pdftools.example for secure ownership verification.",
            "Restore Pro",
            MessageBoxButton.OK,
            restored ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void MergePdf_Click(object sender, RoutedEventArgs e)
    {
        // Each tool follows the same sequence: gate, modal dialog, then refresh the plan text,
        // because the dialog may have used up a free operation.
        if (!CanOpenTool()) return;
        var w = new MergeWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void SplitPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new SplitWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }


    private void OrganizePdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new OrganizeWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void ImageToPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new ImageToPdfWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void CompressPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new CompressWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }


    private void AiPdf_Click(object sender, RoutedEventArgs e)
    {
        // Unlike the other tool buttons, this one opens without the usage gate and does not
        // refresh the plan text afterwards.
        var w = new AiPdfWindow { Owner = this };
        w.ShowDialog();
    }

    private void PdfToPowerPoint_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new PdfToPowerPointWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void PdfToExcel_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new PdfToExcelWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void RedactPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new RedactPdfWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void OcrPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new OcrPdfWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void PdfToWord_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new PdfToWordWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void WordToPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new WordToPdfWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void PdfMarks_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new PdfMarksWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void ProtectPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new ProtectPdfWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void FillForms_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new FillFormsWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void EditPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new EditPdfWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }

    private void SignPdf_Click(object sender, RoutedEventArgs e)
    {
        if (!CanOpenTool()) return;
        var w = new SignWindow { Owner = this };
        w.ShowDialog();
        UpdateLicenseUi();
    }
}
