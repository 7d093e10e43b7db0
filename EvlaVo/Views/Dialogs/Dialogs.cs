/*
 * Content dialogs built in code for the app's prompts: the changelog, the legal gate, restart
 * requests and the transcription retry options. DialogContent.Stack turns plain strings into a
 * wrapped, 8-spaced panel that most of them use. The legal dialog records acceptance only from its
 * primary button. The restart dialog keeps itself open while the restart runs. The retry dialog
 * turns its model and language pickers into a TranscriptionRetrySelection, or null when cancelled.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvlaVo.Helpers;
using EvlaVo.Services.Legal;
using EvlaVo.Services.System;
using EvlaVo.Services.Updates;
using EvlaVo.ViewModels;
using EvlaVo.Views.Pages;

namespace EvlaVo.Views.Dialogs;

internal static class DialogContent
{
    /// <summary>
    /// One wrapping TextBlock per string, in order; an empty array gives an empty panel.
    /// </summary>
    public static StackPanel Stack(params string[] lines)
    {
        var panel = new StackPanel { Spacing = 8 };
        foreach (var line in lines) panel.Children.Add(new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap });
        return panel;
    }
}

internal sealed class WhatsNewDialog : ContentDialog
{
    /// <summary>
    /// The subline comes first. Each entry then adds a bold "v"+Version heading with an 8px top gap
    /// and its items as bullets. The scroll viewer caps the dialog at 420px so long changelogs
    /// scroll.
    /// </summary>
    public WhatsNewDialog(IReadOnlyList<ChangelogEntry> entries, string subline)
    {
        Title = "What's new";
        CloseButtonText = "OK";
        var panel = DialogContent.Stack(subline);
        foreach (var entry in entries)
        {
            panel.Children.Add(new TextBlock { Text = "v" + entry.Version, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 0) });
            panel.Children.Add(DialogContent.Stack(entry.Items.Select(i => "• " + i).ToArray()));
        }
        Content = new ScrollViewer { Content = panel, MaxHeight = 420 };
    }
}

internal sealed class LegalBundleCorruptedDialog : ContentDialog
{
    public LegalBundleCorruptedDialog()
    {
        Title = "EvlaVo needs to be reinstalled";
        Content = DialogContent.Stack("The license terms shipped with EvlaVo are damaged or missing, so EvlaVo cannot start.", "Please reinstall EvlaVo.");
        CloseButtonText = "Quit";
    }
}

internal sealed class LegalAcceptanceDialog : ContentDialog
{
    public LegalAcceptanceDialog(LegalAcceptanceService acceptance)
    {
        Title = "License terms";
        Content = new ScrollViewer { Content = DialogContent.Stack(acceptance.GetText(LegalDocument.Eula), acceptance.GetText(LegalDocument.Privacy)), MaxHeight = 420 };
        PrimaryButtonText = "Accept";
        SecondaryButtonText = "Decline Terms & Quit";
        DefaultButton = ContentDialogButton.Primary;
        // Only Accept is recorded here; a decline is seen by the caller through the ShowAsync
        // result.
        PrimaryButtonClick += (_, _) => acceptance.Accept();
    }
}

internal sealed class RestartToApplyDialog : ContentDialog
{
    public RestartToApplyDialog(AppRestartService restartService, string body, AppRestartReason reason)
    {
        Title = "Restart EvlaVo";
        Content = DialogContent.Stack(body);
        PrimaryButtonText = "Restart now";
        CloseButtonText = "Later";
        DefaultButton = ContentDialogButton.Primary;
        PrimaryButtonClick += async (_, args) =>
        {
            // The deferral keeps the dialog open until the restart attempt ends. A failure is only
            // logged, and finally always releases the dialog.
            var deferral = args.GetDeferral();
            try { await restartService.RestartAsync(reason); }
            catch (Exception ex) { Serilog.Log.Error(ex, "Restart ({Reason}) failed", reason); }
            finally { deferral.Complete(); }
        };
    }

    /// <summary>
    /// A period is appended, so UserMessage is expected to have none: "GPU check failed" becomes
    /// "GPU check failed. After the restart, …".
    /// </summary>
    public static string GpuSelfTestBody(GpuSelfTestRefusedException refusal) =>
        refusal.UserMessage + ". After the restart, speech recognition runs on the processor.";
}

// The container provides it; nothing shows it.
internal sealed class RetiredModelSwitchDialog : ContentDialog;

internal sealed class TranscriptionRetryOptionsDialog : ContentDialog
{
    private readonly ComboBox _models = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly ComboBox _language = new() { IsEditable = true, HorizontalAlignment = HorizontalAlignment.Stretch };

    public TranscriptionRetryOptionsDialog(MainViewModel.TranscriptionRetryPickerRequest request)
    {
        Title = "Transcribe again";
        PrimaryButtonText = "Transcribe";
        CloseButtonText = "Cancel";
        DefaultButton = ContentDialogButton.Primary;
        foreach (var model in request.Models)
        {
            var item = new ComboBoxItem { Content = model.DisplayName, Tag = model.Name };
            _models.Items.Add(item);
            // Preselection matches on Name. If no model matches, nothing is selected and
            // Transcribe starts disabled.
            if (model.Name == request.PreselectedModelName) _models.SelectedItem = item;
        }
        // Distinct collapses the list to a single "auto" when that is the preselected language;
        // the editable box also accepts any typed code.
        _language.ItemsSource = new[] { "auto", request.PreselectedLanguage }.Distinct().ToList();
        _language.Text = request.PreselectedLanguage;
        var panel = DialogContent.Stack($"The last attempt used {request.RequestedModelDisplayName}.", "Model:");
        panel.Children.Add(_models);
        panel.Children.Add(new TextBlock { Text = "Language:" });
        panel.Children.Add(_language);
        Content = panel;
        IsPrimaryButtonEnabled = _models.SelectedItem is not null;
        // Re-checked on every selection change, so Transcribe is enabled only while a model is
        // chosen.
        _models.SelectionChanged += (_, _) => IsPrimaryButtonEnabled = _models.SelectedItem is not null;
    }

    /// <summary>
    /// Blank language text becomes "auto", and other text is trimmed (" en " gives "en"). The
    /// result is null when no model item is selected.
    /// </summary>
    public MainViewModel.TranscriptionRetrySelection? Selection =>
        (_models.SelectedItem as ComboBoxItem)?.Tag is string name
            ? new(name, string.IsNullOrWhiteSpace(_language.Text) ? "auto" : _language.Text.Trim())
            : null;

    /// <summary>
    /// Selection is read only after the primary button; Cancel or closing the dialog yields null.
    /// </summary>
    public async Task<MainViewModel.TranscriptionRetrySelection?> BuildAndShowAsync() =>
        await ShowAsync() == ContentDialogResult.Primary ? Selection : null;
}
