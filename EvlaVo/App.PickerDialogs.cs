/*
 * Handles the app's dialog flows: browsing for and removing reference images, reading the
 * prompt-trace settings, and showing the image-options, transcription-retry, GPU restart and redo
 * model pickers. The image-options and redo pickers follow the same sequence. They take a picker
 * slot, capture the foreground, mark the picker dialog as visible on the view model, restore and
 * focus the main window, and then show the enhancement dialog. Foreground release sits in a
 * finally block. The retry and restart pickers hand this work to ShowPickerDialogAsync, passing a
 * callback that builds the dialog on the given XAML root. The redo picker merges the returned
 * selection into an immutable RedoContext with with-expressions before confirming it on the view
 * model.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.UI.Xaml;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Services;
using EvlaVo.Services.Data;
using EvlaVo.Services.System;
using EvlaVo.ViewModels;
using EvlaVo.Views.Dialogs;
using Windows.Storage.Pickers;

namespace EvlaVo;

/// <summary>
/// Provides application-specific behavior to supplement the default Application class.
/// </summary>
public partial class App : Application, IAppLifetime
{
    /// <summary>
    /// As an async void handler, it must catch every exception itself, because an exception that
    /// escapes would not reach any awaiting caller.
    /// </summary>
    private async void OnAddReferenceImagesClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var picker = new FileOpenPicker
            {
                SuggestedStartLocation = PickerLocationId.PicturesLibrary,
            };

            foreach (var ext in ReferenceImagePolicy.SupportedReferenceExtensions)
                picker.FileTypeFilter.Add(ext);

            // Desktop WinUI pickers must be bound to an owner window handle before they are shown,
            // so the method returns without picking when no main window exists.
            if (_mainWindow == null) return;
            WinRT.Interop.InitializeWithWindow.Initialize(
                picker, WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow));

            var files = await picker.PickMultipleFilesAsync();
            // A null or empty result means the user closed the picker without choosing, so nothing
            // is rendered or reported.
            if (files is null || files.Count == 0) return;

            // The ??= below keeps only the first rejection. For example, if A is rejected, B is
            // accepted and C is rejected, the strip is rendered with A's error as its note.
            string? firstError = null;
            var acceptedAny = false;
            foreach (var file in files)
            {
                // Per-file rejection logging is switched off here, and the first error is shown to
                // the user instead.
                if (AcceptReferenceImagePath(file.Path, ReferenceImageOrigin.UserPicked,
                        out var error, logRejections: false))
                    acceptedAny = true;
                else
                    firstError ??= error;
            }

            // If at least one file is accepted, the strip is shown with the first rejection, if
            // any, as a note; if all are rejected, only the first error is reported.
            if (acceptedAny) RenderReferenceStrip(firstError);
            else RejectReferenceAttach(firstError);
        }
        catch (Exception ex)
        {
            // This catch covers failures in accepting or rendering as well as the picker itself,
            // but the user message always names the picker.
            Log.Warning(ex, "Reference image browse failed");
            RejectReferenceAttach("Could not open the file picker.");
        }
    }

    /// <summary>
    /// Re-renders the strip with a null note argument after the selection is dropped from
    /// pendingReferences.
    /// </summary>
    private void OnRemoveReference(ReferenceImageSelection selection)
    {
        pendingReferences.Remove(selection);
        RenderReferenceStrip(null);
    }

    /// <summary>
    /// The fallback value of false applies when the setting is not set.
    /// </summary>
    private static bool IsPromptTraceLoggingOptedIn(SettingsService settingsSvc)
        => settingsSvc.GetBool("promptTraceLoggingOptIn", false);

    private static bool IsPromptTraceImagePromptsIncluded(SettingsService settingsSvc)
        => settingsSvc.GetBool("promptTraceIncludeImagePrompts", false);

    /// <summary>
    /// Shows the image options picker for a new image generation through the picker lane.
    /// Returns null when the picker is canceled, stale or cannot be shown.
    /// </summary>
    private async Task<MainViewModel.EnhancementDialogSelection?> ShowImageOptionsPicker(MainViewModel.RedoContext pickerContext, CancellationToken ct)
    {
        try
        {
            // The slot is held until the using block ends, which includes the whole time the
            // dialog is open. Waiting for it can be canceled through ct.
            using (await AcquirePickerSlotAsync(ct))
            {
                try
                {
                    // Paired with ReleasePickerForeground in the finally block, so release also
                    // runs on an early return or an exception.
                    CapturePickerForeground();
                    using (_viewModel.BeginPickerDialogVisible())
                    {
                        RestoreMainWindow();
                        // Waits 200 ms after restoring before forcing the window to the
                        // foreground. The redo picker waits 100 ms instead.
                        await Task.Delay(200);

                        if (_mainWindow != null)
                        {
                            var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow);
                            NativeInterop.SetForegroundWindow(hwnd);
                        }

                        // Checked after the delay so that a request that went stale while waiting
                        // never shows a dialog. The resulting exception is caught below and
                        // becomes null.
                        ct.ThrowIfCancellationRequested();

                        if (MainWindow?.Content is not FrameworkElement root)
                            return null;

                        // Unlike the redo picker, this call passes ct through to the dialog.
                        return await ShowEnhancementDialogAsync(
                            root, "Generate Image", "Generate", true, pickerContext, ct);
                    }
                }
                finally
                {
                    ReleasePickerForeground();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The when filter routes cancellations that did not come from ct to the general catch,
            // where they are logged as errors.
            return null;
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to show image options picker");
            return null;
        }
    }

    /// <summary>
    /// Offers a restart after the GPU self-test refused transcription.
    /// </summary>
    private Task<bool> ShowGpuSelfTestRefusalRestartOffer(GpuSelfTestRefusedException refusal)
    {
        // Uses CancellationToken.None, so nothing can cancel this offer. It returns true once the
        // dialog closes, whatever the user chose.
        return ShowPickerDialogAsync(
            _viewModel,
            "GPU self-test restart offer",
            CancellationToken.None,
            async dialogRoot =>
            {
                var dialog = new RestartToApplyDialog(
                    _restartService,
                    RestartToApplyDialog.GpuSelfTestBody(refusal),
                    AppRestartReason.GpuSelfTestFailed)
                {
                    XamlRoot = dialogRoot,
                };
                await dialog.ShowAsync();
                return true;
            });
    }

    /// <summary>
    /// Shows the transcription retry picker through the picker lane.
    /// </summary>
    private async Task<MainViewModel.TranscriptionRetrySelection> ShowTranscriptionRetryPicker(MainViewModel.TranscriptionRetryPickerRequest request, System.Threading.CancellationToken ct)
    {
        // The selection comes from the dialog's own BuildAndShowAsync result.
        return await ShowPickerDialogAsync(
            _viewModel,
            "Retry picker",
            ct,
            dialogRoot => new TranscriptionRetryOptionsDialog(request)
            {
                XamlRoot = dialogRoot,
            }.BuildAndShowAsync());
    }

    /// <summary>
    /// Shows the model picker for a redo and confirms the chosen model,
    /// applying edited text and image options to the captured context.
    /// </summary>
    private async Task ShowRedoModelPicker(bool isImageGeneration, MainViewModel.RedoContext capturedContext, CancellationToken ct)
    {
        try
        {
            MainViewModel.EnhancementDialogSelection? selection;
            using (await AcquirePickerSlotAsync(ct))
            {
                try
                {
                    CapturePickerForeground();
                    using (_viewModel.BeginPickerDialogVisible())
                    {
                        RestoreMainWindow();
                        await Task.Delay(100);
                        ct.ThrowIfCancellationRequested();

                        if (MainWindow?.Content is not FrameworkElement root)
                        {
                            _viewModel.CancelModelPicker();
                            return;
                        }

                        // For example, image generation with IsNewGeneration gives "Generate
                        // Image", an image redo gives "Regenerate Image", and a text redo with a
                        // null Prompt gives "Re-enhance • Default".
                        var title = isImageGeneration
                            ? (capturedContext.IsNewGeneration ? "Generate Image" : "Regenerate Image")
                            : "Re-enhance • " + (capturedContext.Prompt?.Title ?? "Default");
                        var primaryButtonText = isImageGeneration && capturedContext.IsNewGeneration
                            ? "Generate"
                            : "Run";

                        // Passes default rather than ct, so once the dialog is showing, ct no
                        // longer affects it. Cancellation is only checked before this point.
                        selection = await ShowEnhancementDialogAsync(
                            root, title, primaryButtonText, isImageGeneration, capturedContext, default);
                    }
                }
                finally
                {
                    ReleasePickerForeground();
                }
            }

            // A null selection or a blank model is treated the same as the user canceling.
            if (selection == null || string.IsNullOrWhiteSpace(selection.Model))
            {
                _viewModel.CancelModelPicker();
                return;
            }

            var model = selection.Model;
            var provider = selection.Provider;
            var editedText = selection.EditedText;

            // An ordinal comparison decides whether the context needs a copy. When the text is
            // unchanged, the captured instance is reused.
            var context = string.Equals(editedText, capturedContext.RawText, StringComparison.Ordinal)
                ? capturedContext
                : capturedContext with { RawText = editedText };

            if (isImageGeneration)
            {
                // References and image count always come from the dialog selection, replacing the
                // captured values.
                context = context with
                {
                    References = selection.References,
                    PreviousImageCount = selection.Count,
                };

                var aspect = selection.Aspect;
                var sizeTier = selection.SizeTier;
                var quality = selection.Quality;
                var thinking = selection.Thinking;

                if (context.Prompt != null)
                {
                    // The new image settings are written to the result of Clone, not to
                    // context.Prompt itself.
                    var prompt = context.Prompt.Clone();
                    prompt.ImageAspect = aspect;
                    prompt.ImageSizeTier = sizeTier;
                    prompt.ImageQuality = quality;
                    prompt.ImageThinking = thinking;
                    context = context with
                    {
                        Prompt = prompt,
                        PreviousImageAspect = aspect,
                        PreviousImageSizeTier = sizeTier,
                        PreviousImageQuality = quality,
                        PreviousImageThinking = thinking,
                    };
                }
                else
                {
                    // With no prompt to copy, a new CustomPrompt titled "Generate Image" and
                    // flagged as image generation carries the chosen settings.
                    context = context with
                    {
                        Prompt = new CustomPrompt
                        {
                            Title = "Generate Image",
                            IsImageGeneration = true,
                            ImageAspect = aspect,
                            ImageSizeTier = sizeTier,
                            ImageQuality = quality,
                            ImageThinking = thinking,
                        },
                        PreviousImageAspect = aspect,
                        PreviousImageSizeTier = sizeTier,
                        PreviousImageQuality = quality,
                        PreviousImageThinking = thinking,
                    };
                }
            }

            // Reached only with a non-blank model. If it throws, the general catch cancels the
            // picker.
            await _viewModel.ConfirmModelPickerAsync(model, provider, context);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Reached when ct was canceled while waiting for the slot, during the delay, or in the
            // confirm call.
            Log.Information("Model picker not shown — its request went stale");
            _viewModel.CancelModelPicker();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Failed to show model picker for redo");
            _viewModel.CancelModelPicker();
        }
    }

    private static void SeedDictionary(IDbContextFactory<EvlaVoDbContext> seedFactory, SettingsService settingsSvc, bool createdThisLaunch)
    {
        // Passes createdThisLaunch through unchanged to the seeding routine.
        DefaultDictionarySeed.Run(seedFactory, settingsSvc, createdThisLaunch);
    }
}
