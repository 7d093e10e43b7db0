using System.Collections.Concurrent;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Services;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.Prompts;
using EvlaVo.Services.TextUtilities;
using EvlaVo.Services.Transcription;
using EvlaVo.Services.Transcription.Local;
using Windows.Storage;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace EvlaVo.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Carries what a retry needs to re-run one recording: the saved WAV, the model and language to
    /// force, and the enhancement entry the new text links to. The optional flags default to false
    /// so a plain retry keeps the echo and no-speech gates; a caller must opt out of each gate
    /// explicitly. UserModelPick and UserLanguagePick stay null unless the user chose them in the
    /// retry picker, which keeps a user choice apart from the overrides. TargetWindow and
    /// WasPushToTalk keep the original paste target and recording mode for the rerun.
    /// </summary>
    public sealed record TranscriptionRetryContext(
        string WavPath,
        string ModelOverride,
        string LanguageOverride,
        string LinkedEnhancementId,
        CustomPrompt? HotkeyPromptOverride,
        IntPtr TargetWindow,
        bool WasPushToTalk,
        bool SkipEchoGate = false,
        bool SkipNoSpeechGate = false,
        string? UserModelPick = null,
        string? UserLanguagePick = null
    );

    /// <summary>
    /// Dialog → ViewModel selection payload for the retry-with-other-model
    /// picker. Carries the model's <b>NAME</b> (not its display name) plus
    /// the chosen language.
    /// </summary>
    public sealed record TranscriptionRetrySelection(string ModelName, string Language);

    /// <summary>
    /// ViewModel → dialog payload describing the inputs the picker needs:
    /// the candidate list, the model pre-selected in the ComboBox, the
    /// display name of the requested model (for the header copy), and the
    /// language pre-selected.
    /// </summary>
    public sealed record TranscriptionRetryPickerRequest(
        IReadOnlyList<TranscriptionModelInfo> Models,
        string PreselectedModelName,
        string RequestedModelDisplayName,
        string PreselectedLanguage
    );

    /// <summary>
    /// Dialog → ViewModel selection payload for the enhancement dialog.
    ///
    /// Count is the per-submit image count; 1 means single-image.
    ///
    /// Thinking is the per-submit thinking-mode picker value, or null when
    /// none is chosen.
    /// </summary>
    public sealed record EnhancementDialogSelection(
        string EditedText,
        AIProvider? Provider,
        string Model,
        string? Aspect,
        string? SizeTier,
        string Quality,
        IReadOnlyList<ReferenceImageSelection>? References = null,
        int Count = 1,
        string? Thinking = null
    );
}
