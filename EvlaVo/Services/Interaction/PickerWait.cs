using EvlaVo.Helpers;

namespace EvlaVo.Services.Interaction;

/// <summary>The window a paste goes to, and who captured it.</summary>
internal sealed class FocusSlot
{
    private CapturedFocusOwner _owner;
    public IntPtr Window { get; private set; }

    public void Capture(CapturedFocusOwner owner, IntPtr window) => (_owner, Window) = (owner, window);

    // A retry hands its captured target to the recording session it starts.
    public void AdoptForRecording()
    {
        if (_owner != CapturedFocusOwner.None) _owner = CapturedFocusOwner.Recording;
    }

    public bool Release(CapturedFocusOwner owner)
    {
        if (_owner != owner) return false;
        (_owner, Window) = (CapturedFocusOwner.None, IntPtr.Zero);
        return true;
    }

    public void Release() => Release(CapturedFocusOwner.Redo);
}

/// <summary>
/// The waits of open pickers: each gets a token that is cancelled when its subject goes away;
/// while any waits with blockRecording, a new recording is refused.
/// </summary>
internal sealed class PickerWait(Action onRedoPickerEnded)
{
    private readonly List<(CancellationTokenSource Cts, bool Blocks, bool OnLastRecording)> _open = [];
    private CancellationToken _redoPicker;

    public bool BlocksRecording { get { lock (_open) return _open.Any(w => w.Blocks); } }

    // A wait that blocks recording is one on the kept recording unless told otherwise.
    public CancellationToken Begin(bool blockRecording, bool? onLastRecording = null)
    {
        var cts = new CancellationTokenSource();
        lock (_open) _open.Add((cts, blockRecording, onLastRecording ?? blockRecording));
        return cts.Token;
    }

    public CancellationToken BeginRedoChoice(bool wasImageGeneration) => Begin(true);

    public CancellationToken BeginRedoPicker(bool wasImageGeneration, bool onHistory, bool fromChooser) =>
        _redoPicker = Begin(true, fromChooser);

    public void EndRedoPicker()
    {
        End(_redoPicker);
        onRedoPickerEnded();
    }

    public void End(CancellationToken token)
    {
        lock (_open)
            foreach (var w in _open.Where(w => w.Cts.Token == token).ToList())
            {
                _open.Remove(w);
                w.Cts.Dispose();
            }
    }

    public bool TripLastRecording()
    {
        lock (_open)
        {
            var tripped = _open.Where(w => w.OnLastRecording).ToList();
            tripped.ForEach(w => w.Cts.Cancel());
            return tripped.Count > 0;
        }
    }
}
