/*
 * Drives the state behind an AI enhancement dialog: it loads the model list for the chosen
 * provider into a combo, shows or hides and repopulates the image-generation options for the
 * resolved provider and model, keeps the pending reference images within count, duplicate and size
 * limits, and decides when the confirm button is enabled. EnhancementDialogState holds the shared
 * fields (refreshGen, dialogClosed, suppressModelTracking, pendingReferences). Async work and
 * deferred actions check those fields before touching controls, so stale work never overwrites
 * newer results. A provider change refreshes models, and applying them invokes the regate
 * callback. RegateImageOptions ends by invoking the reference-advisory callback.
 * ReferenceStripState renders reference thumbnails and uses its own generation counter to drop
 * late image loads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using EvlaVo.Controls;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Services;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.Providers;
using EvlaVo.Services.Data;

namespace EvlaVo;

public partial class App : Application, IAppLifetime, IXamlMetadataProvider
{
    private sealed partial class EnhancementDialogState
    {
        /// <summary>
        /// Cap on the combined size of all pending reference images. It is compared in bytes, so
        /// 150 becomes 150 * 1024 * 1024 = 157,286,400 bytes.
        /// </summary>
        private const long ReferenceTotalLimitMb = 150;

        /// <summary>
        /// Fetches the model list for the selected provider — cached fast-path
        /// plus background refresh, or a live fetch — then populates the dialog's model
        /// combo, preselecting the capture-time model when still available (else the
        /// provider default), confirm state follows. Stale results (a newer refresh
        /// superseded this one) and a closed dialog are ignored.
        /// </summary>
        internal async Task RefreshModelsAsync()
        {
            // Each refresh takes a new generation number, and every later write checks it.
            // Example: the provider is switched twice quickly, so refreshGen becomes 2. When the
            // first fetch (gen 1) finishes, it sees 1 != 2 and discards its list.
            var gen = ++refreshGen;
            // A new list resets the flag, so only picks the user makes against this list count as
            // manual adjustments.
            userAdjustedModel = false;
            modelCombo.IsEnabled = false;
            var providerName = providerCombo.SelectedItem as string ?? "";
            // An unparseable provider leaves an empty combo that is enabled but has no models.
            // modelsAvailable false keeps confirm disabled.
            if (!AIProviderDisplay.TryParse(providerName, out var selProvider))
            {
                ClearModels();
                modelCombo.PlaceholderText = "Invalid provider";
                modelCombo.IsEnabled = true;
                modelsAvailable = false;
                updateConfirmEnabled?.Invoke();
                return;
            }
            // The combo is cleared and confirm is re-evaluated before the fetch, so the old
            // provider's models can't be confirmed while loading.
            ClearModels();
            modelCombo.PlaceholderText = "Loading models...";
            modelsAvailable = false;
            updateConfirmEnabled?.Invoke();

            var query = isImageGeneration ? ModelCatalogQuery.ImageGeneration : ModelCatalogQuery.Text;
            try
            {
                // Cache hit: the list is applied synchronously, so no generation check is needed
                // here. The background refresh is started without being awaited.
                var cached = enhancement.TryGetCachedModels(query, false, selProvider);
                if (cached != null)
                {
                    ApplyModels(cached);
                    enhancement.RefreshModelListInBackgroundAsync(query, false, selProvider);
                }
                else
                {
                    // throwOnError is false, but the catch below still handles anything else that
                    // throws on this path.
                    var filtered = await enhancement.FetchAvailableModelsAsync(query, throwOnError: false, overrideProvider: selProvider);
                    // After the await, a newer refresh may have started or the dialog may have
                    // closed. Either way this result must not touch the combo.
                    if (gen != refreshGen || dialogClosed) return;
                    ApplyModels(filtered);
                }
            }
            catch (Exception ex)
            {
                // Same staleness check as the success path, so a superseded refresh can't
                // overwrite a newer one's placeholder with an error.
                if (gen != refreshGen || dialogClosed) return;
                Serilog.Log.Warning(ex, "Failed to fetch models for provider {Provider}", providerName);
                modelCombo.PlaceholderText = "Failed to load models";
                modelCombo.IsEnabled = true;
                modelsAvailable = false;
                updateConfirmEnabled?.Invoke();
            }

            // When the gate defers the clear, the queued closure re-runs it later only if this
            // refresh is still the current one and the dialog is open.
            void ClearModels()
            {
                if (modelGate.TryDefer(() =>
                {
                    if (gen == refreshGen && !dialogClosed) ClearModels();
                })) return;
                // Resetting ItemsSource raises SelectionChanged. The flag makes
                // OnModelSelectionChanged ignore that change, and finally resets it even if the
                // assignment throws.
                suppressModelTracking = true;
                try
                {
                    modelCombo.ItemsSource = null;
                }
                finally
                {
                    suppressModelTracking = false;
                }
            }

            void ApplyModels(IReadOnlyList<string> filtered)
            {
                // Deferral works as in ClearModels: the captured filtered list is applied later
                // only while this generation is still current.
                if (modelGate.TryDefer(() =>
                {
                    if (gen == refreshGen && !dialogClosed) ApplyModels(filtered);
                })) return;
                suppressModelTracking = true;
                try
                {
                    modelCombo.ItemsSource = EngineModelLabel.Labels(selProvider, filtered);

                    // The policy picks the model to preselect from the capture-time provider and
                    // model, the persisted model for this provider and, for image generation only,
                    // the provider's default image model, constrained to the fetched list.
                    var toSelect = ProviderModelMemoryPolicy.NextDialogModel(
                        selProvider,
                        capturedContext.PreviousProvider,
                        capturedContext.PreviousModel,
                        enhancement.PersistedModelFor(selProvider, isImageGeneration),
                        isImageGeneration ? ImageOptions.DefaultModelFor(selProvider) : null,
                        filtered);
                    // A null choice leaves nothing selected, so the placeholder shows and confirm
                    // stays off until the user picks.
                    if (toSelect != null) modelCombo.SelectedItem = EngineModelLabel.Label(selProvider, toSelect);
                }
                finally
                {
                    suppressModelTracking = false;
                }

                // An empty list still re-enables the combo, but modelsAvailable false keeps
                // confirm disabled.
                modelCombo.PlaceholderText = filtered.Count == 0 ? "No models available" : "Select a model...";
                modelCombo.IsEnabled = true;
                modelsAvailable = filtered.Count > 0;
                updateConfirmEnabled?.Invoke();
                // Image option gating depends on the selected model, so it is re-run once a
                // selection may have changed.
                regateImageOptions?.Invoke();
            }
        }

        internal void OnModelSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only selection changes outside programmatic population mark the model as
            // user-adjusted. Confirm is re-checked either way.
            if (!suppressModelTracking) userAdjustedModel = true;
            updateConfirmEnabled?.Invoke();
        }

        /// <summary>
        /// async void event handler. The catch keeps a failed refresh from escaping as an
        /// unobserved exception on the UI thread.
        /// </summary>
        internal async void OnProviderSelectionChanged(object _, SelectionChangedEventArgs e)
        {
            try
            {
                await RefreshModelsAsync();
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Provider change model refresh failed");
            }
        }

        internal void OnQualitySelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Selections made while the quality combo is being filled are not recorded as the
            // user's requested quality.
            if (qualityAsk.IsPopulating) return;
            qualityAsk.NoteUserPick(AppTheme.SelectedIndicatorTag(qualityCombo));
        }

        /// <summary>
        /// The returned scope marks the quality combo as populating until it is disposed, which the
        /// caller does with using.
        /// </summary>
        internal IDisposable BeginQualityPopulate() => qualityAsk.BeginPopulate();

        internal IDisposable BeginThinkingPopulate() => thinkingAsk.BeginPopulate();

        internal (AIProvider Provider, string Model) ResolveGatingSelection()
        {
            // Falls back to the capture-time provider when the combo has no selection. If neither
            // parses, OpenAI is used.
            var providerText = providerCombo.SelectedItem as string ?? capturedContext.PreviousProvider?.ToString();
            var provider = !string.IsNullOrEmpty(providerText) && AIProviderDisplay.TryParse(providerText, out var parsed)
                ? parsed
                : capturedContext.PreviousProvider ?? AIProvider.OpenAI;
            // The model for gating comes from the combo selection, the capture-time model, and the
            // effective image model for the prompt and provider.
            var model = ImageOptionGating.ResolveGatingModel(
                modelCombo.SelectedItem as string,
                capturedContext.PreviousModel,
                enhancement.ResolveEffectiveImageModel(capturedContext.Prompt, provider));
            return (provider, model);
        }

        internal ImageModelCapabilities CurrentImageCapabilities()
        {
            var (provider, model) = ResolveGatingSelection();
            return enhancement.ImageCapabilitiesFor(provider, model);
        }

        /// <summary>
        /// The limit is derived from both the model's capabilities and the published maximum for
        /// the provider and model.
        /// </summary>
        internal int MaxReferenceCount()
        {
            var (provider, model) = ResolveGatingSelection();
            return ReferenceImagePolicy.MaxReferenceCountFor(
                enhancement.ImageCapabilitiesFor(provider, model),
                ReferenceImagePolicy.PublishedMaxForDirectProvider(provider, model));
        }

        /// <summary>
        /// Checks run in order: count bound, duplicate path, per-file validation, then total size.
        /// The first failure sets problem and nothing is added.
        /// </summary>
        internal bool TryAddReference(string path, ReferenceImageOrigin origin, out string? problem, bool isSeed = false)
        {
            problem = null;
            var bound = ReferenceImagePolicy.AdmissionBound(isSeed, MaxReferenceCount());
            if (pendingReferences.Count >= bound)
            {
                // Count above the bound (not just equal) means the current model allows fewer
                // references than are already pending, so the user is told to remove one instead
                // of being shown the maximum.
                problem = pendingReferences.Count > bound
                    ? "Remove a reference image before adding another."
                    : $"Maximum {bound} reference images.";
                return false;
            }
            if (pendingReferences.Any(r => SamePath(r.Path, path)))
            {
                problem = "Image already added.";
                return false;
            }
            if (!TryValidateReferenceImage(path, out problem, out var size)) return false;

            // Total size is re-read from disk for every existing reference. Existing files that
            // fail validation now contribute 0 bytes.
            var total = size;
            foreach (var existing in pendingReferences)
            {
                if (TryValidateReferenceImage(existing.Path, out _, out var existingSize)) total += existingSize;
            }
            // Example: with 100 MB pending, a 60 MB file gives 160 MB > 150 MB and is rejected,
            // while a 40 MB file gives 140 MB and is added.
            if (total > ReferenceTotalLimitMb * 1024 * 1024)
            {
                problem = $"Reference images exceed {ReferenceTotalLimitMb} MB total.";
                return false;
            }
            pendingReferences.Add(new ReferenceImageSelection(path, origin));
            return true;
        }

        internal void RegateImageOptions()
        {
            // Only image generation has these controls. If any combo or label is missing, nothing
            // is gated.
            if (!isImageGeneration
                || aspectCombo == null || sizeCombo == null || qualityCombo == null || thinkingCombo == null
                || aspectLabel == null || sizeLabel == null || qualityLabel == null || thinkingLabel == null) return;

            // If any of the four combos causes a deferral, the whole regate is retried later
            // unless the dialog has closed by then.
            if (ComboDropDownGate.TryDefer(() =>
            {
                if (!dialogClosed) RegateImageOptions();
            }, new[] { aspectCombo, sizeCombo, qualityCombo, thinkingCombo })) return;

            var (provider, model) = ResolveGatingSelection();
            var capabilities = enhancement.ImageCapabilitiesFor(provider, model);
            var gating = ImageOptionGating.Decide(provider, model, capabilities);
            var tiers = gating.Tiers;
            var capabilitySource = ImageOptionGating.DescribeSource(capabilities);
            var tierList = tiers.Count == 0 ? "none" : string.Join(",", tiers);
            // The offer string combines provider, model, capability source and tiers. It is logged
            // only when it differs from the last one, so repeated regates with the same result
            // don't add log lines.
            var offer = $"{provider}|{model}|{capabilitySource}|{tierList}";
            if (offer != lastLoggedOffer)
            {
                lastLoggedOffer = offer;
                Serilog.Log.Information(
                    "Image options offered: provider={Provider}, model={Model}, capabilities={CapabilitySource:l}, tiers={Tiers:l}",
                    provider, model, capabilitySource, tierList);
            }

            var aspectVisibility = gating.ShowAspect ? Visibility.Visible : Visibility.Collapsed;
            aspectLabel.Visibility = aspectVisibility;
            aspectCombo.Visibility = aspectVisibility;
            if (gating.ShowAspect)
            {
                // Keeps the current aspect if one was selected. Otherwise it falls back to the
                // capture-time aspect, then the prompt's aspect.
                var hadAspect = AppTheme.TryGetSelectedIndicatorTag(aspectCombo, out var currentAspect);
                AppTheme.PopulateImageAspectComboWithIndicators(
                    aspectCombo,
                    IndicatorComboRows.TagToCarry(hadAspect, currentAspect, capturedContext.PreviousImageAspect ?? capturedContext.Prompt?.ImageAspect),
                    gating.Aspects);
            }

            // The size row is shown only when the gating yields at least one tier.
            var sizeVisibility = tiers.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            sizeLabel.Visibility = sizeVisibility;
            sizeCombo.Visibility = sizeVisibility;
            if (tiers.Count > 0)
            {
                var hadSize = AppTheme.TryGetSelectedIndicatorTag(sizeCombo, out var currentSize);
                AppTheme.PopulateImageSizeTierComboWithIndicators(
                    sizeCombo,
                    IndicatorComboRows.TagToCarry(hadSize, currentSize, capturedContext.PreviousImageSizeTier ?? capturedContext.Prompt?.ImageSizeTier),
                    tiers);
            }

            var qualityVisibility = gating.ShowQuality ? Visibility.Visible : Visibility.Collapsed;
            qualityLabel.Visibility = qualityVisibility;
            qualityCombo.Visibility = qualityVisibility;
            if (gating.ShowQuality)
            {
                // The populate scope stops OnQualitySelectionChanged from treating this refill as
                // a user pick. The remembered request is clamped to the qualities this model
                // offers.
                using (qualityAsk.BeginPopulate())
                {
                    AppTheme.PopulateImageQualityComboWithIndicators(
                        qualityCombo,
                        ImageOptions.ClampQuality(qualityAsk.Requested, gating.Qualities),
                        gating.Qualities);
                }
            }

            var thinkingVisibility = gating.ShowThinking ? Visibility.Visible : Visibility.Collapsed;
            thinkingLabel.Visibility = thinkingVisibility;
            thinkingCombo.Visibility = thinkingVisibility;
            if (gating.ShowThinking)
            {
                // Same pattern as quality, using the thinking request and the allowed thinking
                // levels.
                using (thinkingAsk.BeginPopulate())
                {
                    AppTheme.PopulateImageThinkingComboWithIndicators(
                        thinkingCombo,
                        ImageOptions.ClampThinking(thinkingAsk.Requested, gating.ThinkingLevels),
                        gating.ThinkingLevels);
                }
            }

            // Reference limits depend on the newly resolved capabilities, so the advisory is
            // refreshed after every regate.
            refreshReferenceAdvisory?.Invoke();
        }

        internal void OnModelSelectionRegate(object sender, SelectionChangedEventArgs e) => RegateImageOptions();

        internal void OnProviderSelectionRegate(object sender, SelectionChangedEventArgs e) => RegateImageOptions();

        /// <summary>
        /// Pending refreshes, deferred actions and thumbnail loads check this flag and stop writing
        /// to controls once it is set.
        /// </summary>
        internal void OnDialogClosed(ContentDialog sender, ContentDialogClosedEventArgs e) => dialogClosed = true;

        internal void OnDialogOpened(ContentDialog sender, ContentDialogOpenedEventArgs e) => RegateImageOptions();

        internal bool HasModelSelected() => !string.IsNullOrWhiteSpace(modelCombo.SelectedItem as string);

        internal void UpdateConfirmEnabled()
        {
            // Confirm needs a loaded non-empty model list, a non-blank model selection and
            // non-blank input text.
            if (dialogRef != null)
                dialogRef.IsPrimaryButtonEnabled = modelsAvailable && HasModelSelected() && !string.IsNullOrWhiteSpace(inputBox.Text);
        }

        internal void OnInputTextChanged(object sender, TextChangedEventArgs e)
        {
            updateConfirmEnabled?.Invoke();
        }

        /// <summary>
        /// Hiding is queued on the dialog's dispatcher queue, so it can be requested from code not
        /// running on that thread.
        /// </summary>
        internal void RequestHide() => dialog.DispatcherQueue.TryEnqueue(HideDialog);

        internal void HideDialog()
        {
            try
            {
                // Any exception from Hide is swallowed.
                dialog.Hide();
            }
            catch
            {
            }
        }

        internal void OnPrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
        {
            // A previous budget message is hidden on every click before re-checking.
            if (batchBudgetNote != null) batchBudgetNote.Visibility = Visibility.Collapsed;
            // The versions count comes from the selected item's int Tag, defaults to 1, and is
            // clamped by the batch policy.
            var versions = ImageBatchPolicy.ClampCount(((versionsCombo?.SelectedItem as ComboBoxItem)?.Tag as int?) ?? 1);
            // With a single version or no references there is no batch budget to enforce, so the
            // click proceeds.
            if (versions <= 1 || pendingReferences.Count == 0) return;

            long totalBytes = 0;
            foreach (var reference in pendingReferences)
            {
                try
                {
                    // Files that can't be read count as 0 bytes toward the budget.
                    totalBytes += new FileInfo(reference.Path).Length;
                }
                catch
                {
                }
            }
            var budget = ReferenceImagePolicy.MaxBatchTotalBytes(versions);
            if (totalBytes <= budget) return;

            // Cancelling the click keeps the dialog open so the user can remove references or
            // lower Versions.
            args.Cancel = true;
            if (batchBudgetNote != null)
            {
                // Integer division shows the budget in whole megabytes.
                batchBudgetNote.Text = $"References exceed {budget / (1024 * 1024)} MB for {versions} versions — remove references or lower Versions";
                batchBudgetNote.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>
    /// Records the thinking level the user picked, ignoring changes made while thinkingAsk is
    /// populating, like OnQualitySelectionChanged does for quality.
    /// </summary>
    private sealed class ThinkingPickHandler
    {
        public ComboBox thinkingComboRef = null!;
        public EnhancementDialogState dialogState = null!;

        internal void OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (dialogState.thinkingAsk.IsPopulating) return;
            dialogState.thinkingAsk.NoteUserPick(AppTheme.SelectedIndicatorTag(thinkingComboRef));
        }
    }

    private sealed partial class ReferenceStripState
    {
        public TextBlock referenceNote = null!;
        public TextBlock advisoryBlock = null!;
        /// <summary>
        /// Incremented on every strip render. Thumbnail loads compare against it to discard results
        /// from an earlier render.
        /// </summary>
        public int stripRenderGeneration;
        public FlowPanel referenceStrip = null!;
        public EnhancementDialogState dialogState = null!;

        internal void ShowReferenceNote(string? note)
        {
            referenceNote.Text = note ?? "";
            referenceNote.Visibility = string.IsNullOrEmpty(note) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void RefreshReferenceAdvisory()
        {
            var advisory = ReferenceImagePolicy.DescribeReferenceOverage(dialogState.pendingReferences.Count, dialogState.CurrentImageCapabilities());
            advisoryBlock.Text = advisory ?? "";
            advisoryBlock.Visibility = string.IsNullOrEmpty(advisory) ? Visibility.Collapsed : Visibility.Visible;
        }

        internal void RenderReferenceStrip(string? note)
        {
            ShowReferenceNote(note);
            RefreshReferenceAdvisory();
            // Incrementing before rebuilding means thumbnail loads still running from the previous
            // render see a mismatched generation and drop their image.
            stripRenderGeneration++;
            referenceStrip.Children.Clear();
            if (dialogState.pendingReferences.Count == 0)
            {
                // An empty strip shows one blank 64x64 tile.
                referenceStrip.Children.Add(new Border
                {
                    Width = 64,
                    Height = 64,
                    CornerRadius = new CornerRadius(4),
                    Background = AppTheme.Brush(AppTheme.RowBg)
                });
            }
            else
            {
                foreach (var reference in dialogState.pendingReferences)
                    referenceStrip.Children.Add(BuildReferenceThumb(reference));
            }
        }

        internal FrameworkElement BuildReferenceThumb(ReferenceImageSelection selection)
        {
            var thumb = new Image { Width = 64, Height = 64, Stretch = Stretch.UniformToFill };
            var container = new Grid { Width = 64, Height = 64 };
            container.Children.Add(new Border
            {
                CornerRadius = new CornerRadius(4),
                Background = AppTheme.Brush(AppTheme.RowBg),
                Child = thumb
            });

            var removeButton = new Button
            {
                Content = "\uE711",
                FontFamily = new FontFamily("Segoe Fluent Icons"),
                FontSize = 10,
                Width = 20,
                Height = 20,
                Padding = new Thickness(0),
                CornerRadius = new CornerRadius(0, 4, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Top
            };
            ToolTipService.SetToolTip(removeButton, "Remove");
            // The handler captures this selection, so the button removes the reference it was
            // built for.
            removeButton.Click += (_, _) => RemoveReference(selection);
            container.Children.Add(removeButton);

            ToolTipService.SetToolTip(container, System.IO.Path.GetFileName(selection.Path));
            // The thumbnail load is not awaited. It carries the current render generation so a
            // later rerender can invalidate it.
            _ = LoadThumbAsync(selection, thumb, stripRenderGeneration);
            return container;
        }

        internal async Task LoadThumbAsync(ReferenceImageSelection selection, Image thumb, int generation)
        {
            var source = await LoadThumbnailSourceAsync(selection.Path);
            // The source is assigned only if the dialog is still open and the strip hasn't been
            // re-rendered since this thumb was built.
            if (dialogState.dialogClosed || generation != stripRenderGeneration) return;
            thumb.Source = source;
        }

        /// <summary>
        /// async void click handler. Failures are logged and shown as a note instead of escaping.
        /// </summary>
        internal async void OnUseLastImageClick(object _, RoutedEventArgs e)
        {
            try
            {
                var history = App.Services.GetRequiredService<TranscriptionHistoryService>();
                var path = await history.TryGetLatestUsableImagePathAsync();
                if (path == null)
                {
                    ShowReferenceNote("No previous generated image found.");
                    return;
                }
                // On success the whole strip is re-rendered and the note cleared. Otherwise the
                // reason from TryAddReference is shown.
                if (dialogState.TryAddReference(path, ReferenceImageOrigin.AppImages, out var problem))
                    RenderReferenceStrip(null);
                else
                    ShowReferenceNote(problem);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Use-last-image lookup failed");
                ShowReferenceNote("Could not look up the last image.");
            }
        }
    }
}
