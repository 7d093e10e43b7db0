using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;
using EvlaVo.Services;
using EvlaVo.Services.Support;
using EvlaVo.Services.System;
using EvlaVo.ViewModels;

namespace EvlaVo;

public partial class App : Application, IAppLifetime
{
    private async Task ShowWhatsNewIfNeededAsync()
    {
        try
        {
            if (_isQuitting) return;

            var settings = Services.GetRequiredService<SettingsService>();
            var current = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";
            var lastSeen = settings.GetString("lastSeenChangelogVersion", "");

            // On a first run with no stored version, the current version is recorded and nothing
            // is shown, so a fresh install never opens the changelog.
            if (string.IsNullOrWhiteSpace(lastSeen))
            {
                settings.SetString("lastSeenChangelogVersion", current);
                return;
            }

            // If the current version is the same as or older than the stored one, the method ends
            // here and leaves the stored value unchanged.
            if (!ChangelogVersion.IsNewer(current, lastSeen)) return;

            // On a minimized launch the stored version is not updated, so the dialog can still
            // appear on a later normal launch.
            if (_startMinimizedIntentThisLaunch) return;

            var parser = Services.GetRequiredService<ChangelogParser>();
            var entries = parser.EntriesNewerThan(lastSeen, current);
            // When no changelog entries fall between the two versions, the current version is
            // recorded so later launches skip the parser.
            if (entries.Count == 0)
            {
                settings.SetString("lastSeenChangelogVersion", current);
                return;
            }

            await WaitForXamlRootAsync();
            if (_isQuitting) return;

            // The window content is checked again after waiting, because it may still have no
            // content or XamlRoot.
            var content = _mainWindow?.Content as FrameworkElement;
            if (content is null || content.XamlRoot is null) return;

            // TryAcquire returns null while another main-window dialog holds the lease. The dialog
            // is then skipped without recording the version, so it can be offered on a later
            // launch.
            using var whatsNewLease = EvlaVo.Helpers.DialogLease.MainWindow.TryAcquire("Post-update What's new");
            if (whatsNewLease is null) return;

            var subline = $"EvlaVo was updated to v{current}.";
            var dialog = new Views.Dialogs.WhatsNewDialog(entries, subline)
            {
                XamlRoot = content.XamlRoot
            };
            // The version is stored before the dialog is awaited, so quitting while the dialog is
            // open still counts it as seen.
            settings.SetString("lastSeenChangelogVersion", current);
            await dialog.ShowAsync();
        }
        catch (Exception ex)
        {
            // Any failure is only logged as a warning, so startup goes on without the dialog.
            Log.Warning(ex, "What's-new dialog failed (non-fatal)");
        }
    }

    /// <summary>
    /// Run the legal-acceptance dialog if (and only if) the user has already moved past the
    /// main onboarding wizard.
    /// </summary>
    public async Task<bool> EnsureLegalAcceptedAtStartupAsync()
    {
        var settings = Services.GetRequiredService<SettingsService>();
        var acceptance = Services.GetRequiredService<EvlaVo.Services.Legal.LegalAcceptanceService>();

        // Users still in onboarding get true without StartGatedRuntime being called here.
        var doneOnboarding = settings.GetBool("hasCompletedOnboarding", false);
        if (!doneOnboarding)
        {
            return true;
        }

        // Bundle integrity: if the bundle is not healthy, surface that and exit.
        if (!acceptance.BundleHealthy)
        {
            try
            {
                await WaitForXamlRootAsync();
                var contentCorrupt = _mainWindow?.Content as FrameworkElement;
                if (contentCorrupt is not null && contentCorrupt.XamlRoot is not null)
                {
                    var corrupt = new EvlaVo.Views.Dialogs.LegalBundleCorruptedDialog
                    {
                        XamlRoot = contentCorrupt.XamlRoot
                    };
                    await corrupt.ShowAsync();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Failed to show legal-bundle-corrupted dialog");
            }
            // The app exits whether the corrupted-bundle dialog was shown, skipped for lack of a
            // root, or threw.
            ExitWithLegalFailure();
            return false;
        }

        // When no prompt is needed, the gated runtime starts at once and no dialog lease is taken.
        if (!acceptance.RequiresPromptAtStartup())
        {
            StartGatedRuntime();
            return true;
        }

        await WaitForXamlRootAsync();
        var content = _mainWindow?.Content as FrameworkElement;
        if (content is null || content.XamlRoot is null)
        {
            // Root still not available after retry — fail closed.
            Serilog.Log.Error("Legal gate: XamlRoot still null after first activation; failing closed and exiting");
            ExitWithLegalFailure();
            return false;
        }

        // One dialog at a time: a picker or a second gate call waits, and terms accepted meanwhile are not asked again.
        using var dialogLease = await EvlaVo.Helpers.DialogLease.MainWindow.AcquireAsync(System.Threading.CancellationToken.None);
        // This is rechecked after the lease is granted, because the terms may have been accepted
        // while this call was waiting.
        if (!acceptance.RequiresPromptAtStartup()) { StartGatedRuntime(); return true; }

        try
        {
            var dialog = new EvlaVo.Views.Dialogs.LegalAcceptanceDialog(acceptance)
            {
                XamlRoot = content.XamlRoot
            };

            var result = await dialog.ShowAsync();
            // Only Primary counts as acceptance and starts the gated runtime.
            if (result == ContentDialogResult.Primary)
            {
                StartGatedRuntime();
                return true;
            }

            // Secondary (Decline Terms & Quit) or Hidden — fail closed.
            ExitWithLegalFailure();
            return false;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Legal acceptance dialog failed; failing closed and exiting");
            ExitWithLegalFailure();
            return false;
        }
    }

    /// <summary>
    /// Shows the retry picker on the given XamlRoot. It returns the dialog's Selection when the
    /// result is Primary, and null for any other result, including a dismissed dialog.
    /// </summary>
    public static async Task<MainViewModel.TranscriptionRetrySelection?> ShowTranscriptionRetryOptionsAsync(
        Microsoft.UI.Xaml.XamlRoot xamlRoot,
        MainViewModel.TranscriptionRetryPickerRequest request)
    {
        var dialog = new Views.Dialogs.TranscriptionRetryOptionsDialog(request) { XamlRoot = xamlRoot };
        var result = await dialog.ShowAsync();
        return result == ContentDialogResult.Primary ? dialog.Selection : null;
    }
}
