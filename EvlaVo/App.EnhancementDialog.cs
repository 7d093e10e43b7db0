/*
 * Builds and shows a modal dialog where the user reviews the input text and picks a provider and
 * model. In image mode the user also picks aspect ratio, size, quality, thinking, version count
 * and reference images. The confirmed choices become an EnhancementDialogSelection. All controls
 * and flags live in one EnhancementDialogState whose methods serve as the event handlers, so the
 * handlers and the read-back after ShowAsync share the same data. The order is: build controls,
 * wire handlers, start an unawaited model load, show the dialog, then read the selection back.
 * Cancel, an empty provider list or a blank model all yield null.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Serilog;
using EvlaVo.Controls;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.System;
using EvlaVo.ViewModels;

namespace EvlaVo;

public partial class App
{
    /// <summary>
    /// Returns null when no provider is offered, when the dialog ends with anything but the primary
    /// button, or when no model is selected. Cancelling ct asks the dialog to hide through
    /// RequestHide.
    /// </summary>
    private async Task<MainViewModel.EnhancementDialogSelection?> ShowEnhancementDialogAsync(
        FrameworkElement root,
        string title,
        string primaryButtonText,
        bool isImageGeneration,
        MainViewModel.RedoContext capturedContext,
        CancellationToken ct)
    {
        // One shared state object lets the handlers attached below read and change the same combos
        // and flags that this method reads once ShowAsync returns.
        var state = new EnhancementDialogState();
        state.isImageGeneration = isImageGeneration;
        state.capturedContext = capturedContext;
        state.app = this;
        state.enhancement = Services.GetRequiredService<AIEnhancementService>();
        state.providerCombo = new ComboBox { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
        // The captured context's provider wins; otherwise the service's current image or text
        // provider is used, depending on the mode.
        var previousProvider = state.capturedContext.PreviousProvider ?? (state.isImageGeneration ? state.enhancement.SelectedImageProvider : state.enhancement.SelectedProvider);
        var providers = EnhancementViewModel.ProvidersIncluding(previousProvider).Where(state.IsProviderOffered).ToList();
        if (providers.Count == 0)
        {
            Log.Warning("No providers available for enhancement dialog (isImage={IsImage})", state.isImageGeneration);
            return null;
        }
        AppTheme.AddProviderItems(state.providerCombo, providers);
        // The combo holds display labels, so selection is set by label. If the previous provider
        // was filtered out, the first provider in ProviderListLayout order is chosen; TryParse
        // later turns the label back into a provider.
        state.providerCombo.SelectedItem = AIProviderDisplay.Label(providers.Contains(previousProvider) ? previousProvider : ProviderListLayout.Ordered(providers).First());
        state.modelCombo = new ComboBox { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch, PlaceholderText = "Loading models..." };
        state.modelGate = ComboDropDownGate.For(state.modelCombo);
        // These counters, flags and callbacks start cleared. updateConfirmEnabled,
        // regateImageOptions and refreshReferenceAdvisory are only assigned further down, after
        // the controls they touch exist.
        state.refreshGen = 0;
        state.dialogRef = null;
        state.dialogClosed = false;
        state.modelsAvailable = false;
        state.updateConfirmEnabled = null;
        state.regateImageOptions = null;
        state.refreshReferenceAdvisory = null;
        TextBlock? advisoryBlock = null;
        state.suppressModelTracking = false;
        state.userAdjustedModel = false;
        // Both selection handlers are attached before any model items exist, so they also see the
        // selections made during loading.
        state.modelCombo.SelectionChanged += state.OnModelSelectionChanged;
        state.providerCombo.SelectionChanged += state.OnProviderSelectionChanged;
        var inputLabel = new TextBlock { Text = "Input text:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13 };
        state.inputBox = new TextBox
        {
            AcceptsReturn = true,
            Text = state.capturedContext.RawText,
            TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
            MaxHeight = 120,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            FontSize = 13
        };
        var inputScroller = new ScrollViewer
        {
            Content = state.inputBox,
            MaxHeight = 120,
            HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
        };
        state.aspectCombo = null;
        state.sizeCombo = null;
        state.qualityCombo = null;
        state.versionsCombo = null;
        state.batchBudgetNote = null;
        // Each tracker is seeded with the earlier quality or thinking choice, falling back to the
        // prompt's value. Its Requested value, not the combo's selected item, is what gets
        // returned on confirm.
        state.qualityAsk = new QualitySelectionTracker(state.capturedContext.PreviousImageQuality ?? state.capturedContext.Prompt?.ImageQuality);
        state.thinkingCombo = null;
        state.thinkingAsk = new QualitySelectionTracker(state.capturedContext.PreviousImageThinking ?? state.capturedContext.Prompt?.ImageThinking);
        // The image-only controls are created only in image mode; in text mode they stay null.
        if (state.isImageGeneration)
        {
            var thinkingHandler = new ThinkingPickHandler();
            thinkingHandler.dialogState = state;
            state.aspectCombo = new ComboBox { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            state.sizeCombo = new ComboBox { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            state.qualityCombo = new ComboBox { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            // The thinking combo and its label start collapsed and are not shown unless something
            // later changes their visibility.
            state.thinkingCombo = new ComboBox
            {
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
                Visibility = Visibility.Collapsed
            };
            thinkingHandler.thinkingComboRef = state.thinkingCombo;
            state.thinkingCombo.SelectionChanged += thinkingHandler.OnSelectionChanged;
            state.versionsCombo = new ComboBox { HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch };
            AppTheme.UsePlainListPanel(state.versionsCombo);
            state.qualityCombo.SelectionChanged += state.OnQualitySelectionChanged;
            ComboSelectionBoxGuard.Attach(state.aspectCombo, "aspect", null);
            ComboSelectionBoxGuard.Attach(state.sizeCombo, "size", null);
            // Only the quality and thinking guards receive a populate callback; the aspect, size
            // and versions guards get null.
            ComboSelectionBoxGuard.Attach(state.qualityCombo, "quality", state.BeginQualityPopulate);
            ComboSelectionBoxGuard.Attach(state.thinkingCombo, "thinking", state.BeginThinkingPopulate);
            ComboSelectionBoxGuard.Attach(state.versionsCombo, "versions", null);
        }
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(inputLabel);
        panel.Children.Add(inputScroller);
        panel.Children.Add(new TextBlock { Text = "Provider:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(state.providerCombo);
        panel.Children.Add(new TextBlock { Text = state.isImageGeneration ? "Image model:" : "Model:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) });
        panel.Children.Add(state.modelCombo);
        state.aspectLabel = null;
        state.sizeLabel = null;
        state.qualityLabel = null;
        state.thinkingLabel = null;
        // The mode test is repeated alongside null checks so the four combos are known to be
        // non-null inside the block.
        if (state.isImageGeneration && state.aspectCombo != null && state.sizeCombo != null && state.qualityCombo != null && state.thinkingCombo != null)
        {
            state.aspectLabel = new TextBlock { Text = "Aspect ratio:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
            state.sizeLabel = new TextBlock { Text = "Size:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
            state.qualityLabel = new TextBlock { Text = "Quality:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) };
            panel.Children.Add(state.aspectLabel);
            panel.Children.Add(state.aspectCombo);
            panel.Children.Add(state.sizeLabel);
            panel.Children.Add(state.sizeCombo);
            panel.Children.Add(state.qualityLabel);
            panel.Children.Add(state.qualityCombo);
            state.thinkingLabel = new TextBlock
            {
                Text = "Thinking:",
                Foreground = AppTheme.Brush(AppTheme.TextPrimary),
                FontSize = 13,
                Margin = new Thickness(0, 4, 0, 0),
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(state.thinkingLabel);
            panel.Children.Add(state.thinkingCombo);
        }
        if (state.isImageGeneration && state.versionsCombo != null)
        {
            // Items run from 1 to MaxCount, each with its int in Tag, so item n sits at index n -
            // 1. For example, a seed count of 3 selects index 2, whose Tag is 3.
            for (var n = 1; n <= ImageBatchPolicy.MaxCount; n++)
            {
                state.versionsCombo.Items.Add(new ComboBoxItem { Content = n.ToString(), Tag = n });
            }
            var historyEnabled = Services.GetRequiredService<SettingsService>().GetBool("isHistoryEnabled", true);
            // With history off, the seed is forced to 1 and the combo is disabled, so only a
            // single version can be requested, and the note below explains why.
            var seedCount = historyEnabled ? ImageBatchPolicy.SeedCount(state.capturedContext.PreviousImageCount) : 1;
            state.versionsCombo.SelectedIndex = seedCount - 1;
            state.versionsCombo.IsEnabled = historyEnabled;
            panel.Children.Add(new TextBlock { Text = "Versions:", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(state.versionsCombo);
            if (!historyEnabled)
            {
                panel.Children.Add(new TextBlock
                {
                    Text = "Multiple versions need History (Settings)",
                    Foreground = AppTheme.Brush(AppTheme.SubtleText),
                    FontSize = 12,
                    TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap
                });
            }
            // The budget note starts collapsed; its text and visibility are set outside this
            // method.
            state.batchBudgetNote = new TextBlock
            {
                Foreground = AppTheme.Brush(AppTheme.SubtleText),
                FontSize = 12,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            panel.Children.Add(state.batchBudgetNote);
        }
        // The list is created in both modes; in text mode it stays empty, so the returned
        // references are null.
        state.pendingReferences = new System.Collections.Generic.List<ReferenceImageSelection>();
        if (state.isImageGeneration)
        {
            // The reference strip's own state object keeps a back-pointer to the dialog state and
            // supplies the handlers for its buttons.
            var references = new ReferenceStripState();
            references.dialogState = state;
            references.referenceNote = new TextBlock
            {
                Foreground = AppTheme.Brush(AppTheme.WarningText),
                FontSize = 12,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                Visibility = Visibility.Collapsed
            };
            references.advisoryBlock = new TextBlock
            {
                Foreground = AppTheme.Brush(AppTheme.WarningText),
                FontSize = 12,
                TextWrapping = Microsoft.UI.Xaml.TextWrapping.Wrap,
                Visibility = Visibility.Collapsed,
                Margin = new Thickness(0, 12, 0, 12),
                VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center
            };
            advisoryBlock = references.advisoryBlock;
            var useLastButton = new Button
            {
                Content = "Use last image",
                MinHeight = 32,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
            };
            var browseButton = new Button
            {
                Content = "Browse",
                MinHeight = 32,
                HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch
            };
            references.referenceStrip = new FlowPanel { HorizontalSpacing = 8, VerticalSpacing = 8 };
            // The two buttons share the row equally through two star-sized columns.
            var buttonRow = new Grid { ColumnSpacing = 8 };
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttonRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(useLastButton, 0);
            Grid.SetColumn(browseButton, 1);
            buttonRow.Children.Add(useLastButton);
            buttonRow.Children.Add(browseButton);
            // The advisory refresh is exposed through the dialog state so code outside the
            // reference strip can trigger it.
            state.refreshReferenceAdvisory = references.RefreshReferenceAdvisory;
            references.stripRenderGeneration = 0;
            useLastButton.Click += references.OnUseLastImageClick;
            browseButton.Click += references.OnBrowseClick;
            panel.Children.Add(new TextBlock { Text = "Reference images (optional):", Foreground = AppTheme.Brush(AppTheme.TextPrimary), FontSize = 13, Margin = new Thickness(0, 4, 0, 0) });
            panel.Children.Add(references.referenceStrip);
            panel.Children.Add(buttonRow);
            panel.Children.Add(references.referenceNote);
            var anyMissing = false;
            var previousReferences = state.capturedContext.References;
            // Each earlier reference is checked again. App-image and app-reference origins are
            // validated against their own folder by the policy, user-picked files only for
            // existence, and any other origin counts as unusable.
            if (previousReferences != null && previousReferences.Count > 0)
            {
                foreach (var reference in previousReferences)
                {
                    bool usable;
                    string reason;
                    switch (reference.Origin)
                    {
                        case ReferenceImageOrigin.AppImages:
                            usable = ReferenceImagePolicy.IsUsableAppImagePath(reference.Path, AppPaths.ImagesDir, out reason);
                            break;
                        case ReferenceImageOrigin.AppReferences:
                            usable = ReferenceImagePolicy.IsUsableAppImagePath(reference.Path, AppPaths.ReferencesDir, out reason);
                            break;
                        case ReferenceImageOrigin.UserPicked:
                            usable = File.Exists(reference.Path);
                            break;
                        default:
                            usable = false;
                            break;
                    }
                    // TryAddReference runs only for usable paths because of short-circuiting. A
                    // failure at either step flags anyMissing, which turns into the note passed to
                    // RenderReferenceStrip.
                    if (!usable || !state.TryAddReference(reference.Path, reference.Origin, out reason, true)) anyMissing = true;
                }
            }
            references.RenderReferenceStrip(anyMissing ? "Some previous reference images are no longer available." : null);
        }
        ComboDropDownGate.Watch(new ComboBox[] { state.aspectCombo, state.sizeCombo, state.qualityCombo, state.thinkingCombo });
        state.lastLoggedOffer = null;
        // RegateImageOptions runs once now to set the initial option state. It is then stored and
        // hooked to provider and model changes so the image options follow later selections.
        state.RegateImageOptions();
        state.regateImageOptions = state.RegateImageOptions;
        state.providerCombo.SelectionChanged += state.OnProviderSelectionRegate;
        state.modelCombo.SelectionChanged += state.OnModelSelectionRegate;
        // When there is an advisory, it goes in an Auto row under the star-sized scroller, so it
        // stays outside the scrolled content.
        FrameworkElement content = AppTheme.CreateDialogScroller(panel);
        if (advisoryBlock != null)
        {
            var layout = new Grid();
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(content, 0);
            Grid.SetRow(advisoryBlock, 1);
            layout.Children.Add(content);
            layout.Children.Add(advisoryBlock);
            content = layout;
        }
        // Cancel is the close button, and the primary button is the default.
        state.dialog = new ContentDialog
        {
            Title = title,
            Content = content,
            PrimaryButtonText = primaryButtonText,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = root.XamlRoot,
            RequestedTheme = AppTheme.ElementTheme
        };
        // The height cap is the larger of 756 and the viewport height minus 48. A 1000-high
        // viewport gives 952, while a 700-high one gives 756. With no XamlRoot the height is 0 and
        // the resource is left alone.
        var viewportHeight = root.XamlRoot?.Size.Height ?? 0;
        if (viewportHeight > 0)
        {
            state.dialog.Resources["ContentDialogMaxHeight"] = Math.Max(756, viewportHeight - 48);
        }
        // dialogRef and the Closed and Opened handlers are set before the dialog is shown, so the
        // state can reach the dialog from any callback.
        state.dialogRef = state.dialog;
        state.dialog.Closed += state.OnDialogClosed;
        state.dialog.Opened += state.OnDialogOpened;
        state.updateConfirmEnabled = state.UpdateConfirmEnabled;
        state.inputBox.TextChanged += state.OnInputTextChanged;
        // Confirm stays disabled until the model load and the input text allow it through
        // UpdateConfirmEnabled.
        state.dialog.IsPrimaryButtonEnabled = false;
        // The model load is started but not awaited, so the dialog opens while models load; a
        // failure is only logged by the faulted-only continuation.
        var initialLoad = state.RefreshModelsAsync();
        initialLoad.ContinueWith(t => Log.Warning(t.Exception, "Initial model load for enhancement dialog failed"), TaskContinuationOptions.OnlyOnFaulted);
        // A registration is made only for a token that can be cancelled. The using declaration
        // removes it when the method returns, and disposing the default registration does nothing.
        using var cancelRegistration = ct.CanBeCanceled ? ct.Register(state.RequestHide) : default;
        if (state.isImageGeneration)
        {
            // The primary-click handler is attached only in image mode; text mode confirms without
            // it.
            state.dialog.PrimaryButtonClick += state.OnPrimaryButtonClick;
        }
        var result = await state.dialog.ShowAsync();
        if (result != ContentDialogResult.Primary)
        {
            return null;
        }
        // Model items are strings, so a missing or blank selection returns null even after the
        // primary button.
        var modelId = state.modelCombo.SelectedItem as string;
        if (string.IsNullOrWhiteSpace(modelId))
        {
            return null;
        }
        var providerLabel = state.providerCombo.SelectedItem as string ?? "";
        // If the label does not parse, the provider is null; EngineModelLabel.Id then receives a
        // null provider and memory persistence is skipped.
        AIProvider? provider = AIProviderDisplay.TryParse(providerLabel, out var parsed) ? parsed : null;
        modelId = EngineModelLabel.Id(provider, modelId);
        // The policy weighs whether the user changed the model, the final id and the model already
        // persisted for this provider and mode before the choice is remembered.
        if (provider is { } chosenProvider && ProviderModelMemoryPolicy.ShouldPersistOnConfirm(
                state.userAdjustedModel,
                modelId,
                state.enhancement.PersistedModelFor(chosenProvider, state.isImageGeneration)))
        {
            state.enhancement.RememberModelFor(chosenProvider, modelId, state.isImageGeneration);
        }
        var visibleText = state.inputBox.Text;
        // The visible text is converted to LF line endings and trimmed; only a null Text falls
        // back to the captured raw text.
        var text = visibleText is not null ? TextBoxLineEndings.ToLf(visibleText).Trim() : state.capturedContext.RawText;
        var aspect = AppTheme.SelectedIndicatorTag(state.aspectCombo);
        var size = AppTheme.SelectedIndicatorTag(state.sizeCombo);
        var quality = state.qualityAsk.Requested;
        var thinking = state.thinkingAsk.Requested;
        // The count comes from the selected item's Tag and defaults to 1 when there is no versions
        // combo, no selection or a non-int tag, and is then clamped by the batch policy.
        var versions = ImageBatchPolicy.ClampCount((state.versionsCombo?.SelectedItem as ComboBoxItem)?.Tag as int? ?? 1);
        // An empty reference list is returned as null rather than an empty array, and the list is
        // copied into a new array.
        return new MainViewModel.EnhancementDialogSelection(text, provider, modelId, aspect, size, quality, state.pendingReferences.Count == 0 ? null : state.pendingReferences.ToArray(), versions, thinking);
    }
}
