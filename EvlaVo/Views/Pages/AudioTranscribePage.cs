/*
 * Lets the user pick an audio or video file, converts it to WAV, transcribes it with the model and
 * language stored in settings, and shows the text in a read-only box. A static flag marks a
 * running transcription for every instance of the page. The maintenance gate reads that flag, and
 * a second pick is dropped while it is set. The flag is cleared, the button is re-enabled and the
 * temporary WAV is deleted whether the transcription succeeds or fails.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using EvlaVo.ViewModels;
using Windows.Storage.Pickers;

namespace EvlaVo.Views.Pages;

/// <summary>Transcribes an audio file with the selected model and shows the text.</summary>
internal sealed class AudioTranscribePage : Page
{
    /// <summary>
    /// Static, so it spans every page instance; volatile, so a read from another thread sees the
    /// latest write.
    /// </summary>
    private static volatile bool s_transcribing;
    private readonly Button _pick = new() { Content = "Transcribe an audio file…" };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap };
    private readonly TextBox _text = new() { IsReadOnly = true, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 80 };

    // Read by the maintenance gate: an update must not apply under a running file transcription.
    internal static bool IsTranscribing => s_transcribing;

    public AudioTranscribePage()
    {
        _pick.Click += OnPickClick;
        var panel = new StackPanel { Spacing = 8 };
        panel.Children.Add(_pick);
        panel.Children.Add(_status);
        panel.Children.Add(_text);
        Content = panel;
    }

    private async void OnPickClick(object sender, RoutedEventArgs e)
    {
        // A file transcription stands behind the same licence gate as a take.
        var vm = App.Services.GetRequiredService<MainViewModel>();
        // The licence is checked before the picker opens, so a refused user never gets to choose a
        // file.
        if (!vm.IsLicenseAllowingRecording(out var refusal, out _))
        {
            vm.EmitLicenseRefusalPill(refusal);
            return;
        }
        Windows.Storage.StorageFile? file;
        try
        {
            var picker = new FileOpenPicker { SuggestedStartLocation = PickerLocationId.MusicLibrary };
            foreach (var ext in new[] { ".wav", ".mp3", ".m4a", ".wma", ".aac", ".mp4" }) picker.FileTypeFilter.Add(ext);
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(App.MainWindow));
            file = await picker.PickSingleFileAsync();
        }
        catch (Exception ex)
        {
            // The picker refuses to open in an elevated process, among others.
            Serilog.Log.Warning(ex, "File picker failed");
            _status.Text = "The file picker could not open.";
            return;
        }
        // Checked only after the picker closes: a cancelled picker gives null, and a pick made
        // while another transcription runs is dropped silently.
        if (file is null || s_transcribing) return;
        s_transcribing = true;
        _pick.IsEnabled = false;
        _status.Text = "Transcribing " + file.Name + "…";
        string? wav = null;
        try
        {
            var settings = App.Services.GetRequiredService<SettingsService>();
            // Both awaits run with CancellationToken.None, so leaving the page does not stop the
            // work.
            wav = await App.Services.GetRequiredService<AudioFileProcessor>().ConvertToWavAsync(file.Path, CancellationToken.None);
            _text.Text = await App.Services.GetRequiredService<TranscriptionServiceRegistry>()
                .GetService(settings.GetString("selectedModelName", "ggml-small-q8_0"))
                .TranscribeAsync(wav, settings.GetString("SelectedLanguage", "auto"), TranscriptionHints.None, CancellationToken.None);
            _status.Text = file.Name;
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "File transcription failed");
            _status.Text = "Transcription failed: " + ex.Message;
        }
        finally
        {
            s_transcribing = false;
            _pick.IsEnabled = true;
            // If conversion threw, wav is still null and there is nothing to delete.
            if (wav is not null) File.Delete(wav);
        }
    }
}
