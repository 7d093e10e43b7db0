/*
 * Pastes text into a given window: the text is set on the clipboard, the window is brought to the
 * front, held hotkey modifiers are waited out and Ctrl+V is injected, after which
 * PasteDeliveryVerifier checks that the window is still in front and responsive. With restoring
 * on, the copyable clipboard formats are saved as bytes first and written back by a background
 * task after a delay, while IsRestorePending is true. TrySetImage puts an image file on the
 * clipboard as a DIB.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Input;

// A paste that did not happen leaves the text on the clipboard for the user to paste.
internal sealed class ClipboardService(SettingsService settings, HotkeyService hotkeys, PasteDeliveryVerifier verifier)
{
    private const uint CfUnicodeText = 13, CfDib = 8;
    private const int RestoreDelayMs = 600;
    // GDI-handle formats cannot be copied as memory; Windows synthesizes them from CF_DIB again.
    private static readonly uint[] HandleFormats = [2, 3, 9, 14, 0x80, 0x82, 0x83, 0x8E];
    /// <summary>
    /// 1 from when a restore is scheduled until the restore task has written the clipboard, else 0;
    /// Interlocked and Volatile keep it visible across threads.
    /// </summary>
    private int _restorePending;

    public bool IsRestorePending => Volatile.Read(ref _restorePending) != 0;

    /// <summary>
    /// The snapshot must come before TrySetText, which empties the clipboard. Every early return
    /// skips the restore. Only Pasted means the target was in front and responsive after the
    /// keystroke.
    /// </summary>
    internal async Task<PasteAttemptOutcome> PasteAsync(string text, nint target)
    {
        bool restore = settings.GetBool("restoreClipboardAfterPaste", true);
        // Null when the clipboard cannot be opened, and then nothing is restored.
        var saved = restore ? Snapshot() : null;
        if (!TrySetText(text)) return PasteAttemptOutcome.ClipboardSetFailed;
        if (!Native.IsWindow(target)) return PasteAttemptOutcome.TargetGone;

        NativeInterop.SetForegroundWindow(target);
        // Polls up to 25 times, 20 ms apart, giving the window about half a second to come
        // forward.
        for (int i = 0; i < 25 && !InFront(target); i++) await Task.Delay(20);
        if (!InFront(target)) return PasteAttemptOutcome.ForegroundAcquireFailed;
        // A still-held hotkey modifier would turn Ctrl+V into another shortcut.
        for (int i = 0; i < 50 && hotkeys.AnyModifierHeld; i++) await Task.Delay(20);

        if (!SendCtrlV()) return PasteAttemptOutcome.SendInputFailed;
        var delivery = await verifier.VerifyAsync(target);
        if (saved != null)
        {
            Interlocked.Exchange(ref _restorePending, 1);
            // Not awaited: the outcome returns at once and the restore runs about 600 ms later.
            _ = Task.Run(async () =>
            {
                // The target reads the clipboard while handling Ctrl+V, which can lag behind the keystroke.
                await Task.Delay(RestoreDelayMs);
                // SetData empties the clipboard first, so whatever is there by then, the pasted
                // text or anything copied meanwhile, is replaced.
                if (!SetData(saved)) Log.Warning("Previous clipboard contents could not be restored");
                Interlocked.Exchange(ref _restorePending, 0);
            });
        }
        return delivery == PasteDeliveryOutcome.Delivered ? PasteAttemptOutcome.Pasted : PasteAttemptOutcome.PasteDeliveryUncertain;
    }

    /// <summary>
    /// Saves the loaded image as BMP and drops the 14-byte file header, leaving the
    /// header-plus-pixels layout that CF_DIB expects. Any exception, such as a missing file, is
    /// logged and yields false.
    /// </summary>
    internal bool TrySetImage(string path)
    {
        try
        {
            using var image = Image.FromFile(path);
            using var bitmap = new Bitmap(image);
            using var stream = new MemoryStream();
            bitmap.Save(stream, ImageFormat.Bmp);
            return SetData([(CfDib, stream.ToArray()[14..])]);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Image could not be put on the clipboard");
            return false;
        }
    }

    // GA_ROOT: a dialog or child of the target counts as the target.
    internal static bool InFront(nint target)
        => Native.GetAncestor(NativeInterop.GetForegroundWindow(), 3) == Native.GetAncestor(target, 3);

    /// <summary>
    /// Ctrl goes down, V goes down and up, then Ctrl comes up, all in one SendInput batch so other
    /// input cannot land between them.
    /// </summary>
    private static bool SendCtrlV()
    {
        Native.Input[] inputs =
        [
            Key(0x11, false), Key(0x56, false), Key(0x56, true), Key(0x11, true),
        ];
        // SendInput returns how many events it inserted; fewer than four counts as failure.
        return Native.SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Native.Input>()) == inputs.Length;
    }

    private static Native.Input Key(ushort vk, bool up)
        => new() { Type = 1, Ki = new() { Vk = vk, Flags = up ? 2u : 0u } };

    /// <summary>
    /// Another process may hold the clipboard open, so opening is tried ten times, 20 ms apart,
    /// before giving up.
    /// </summary>
    private static bool Open()
    {
        for (int i = 0; i < 10; i++)
        {
            if (Native.OpenClipboard(nint.Zero)) return true;
            Thread.Sleep(20);
        }
        return false;
    }

    /// <summary>
    /// Formats come back in enumeration order, which SetData keeps when restoring. Formats in
    /// HandleFormats, and those with no data, zero size or a block that cannot be locked, are
    /// skipped.
    /// </summary>
    private static List<(uint Format, byte[] Data)>? Snapshot()
    {
        if (!Open()) return null;
        try
        {
            var saved = new List<(uint, byte[])>();
            for (uint format = Native.EnumClipboardFormats(0); format != 0; format = Native.EnumClipboardFormats(format))
            {
                if (HandleFormats.Contains(format)) continue;
                var handle = Native.GetClipboardData(format);
                var size = handle == nint.Zero ? 0 : (int)Native.GlobalSize(handle);
                var source = size == 0 ? nint.Zero : Native.GlobalLock(handle);
                if (source == nint.Zero) continue;
                var bytes = new byte[size];
                Marshal.Copy(source, bytes, 0, size);
                Native.GlobalUnlock(handle);
                saved.Add((format, bytes));
            }
            return saved;
        }
        finally { Native.CloseClipboard(); }
    }

    /// <summary>
    /// Encoding.Unicode adds no terminator, so a null character is appended: "Hi" becomes 6 bytes.
    /// </summary>
    internal static bool TrySetText(string text) => SetData([(CfUnicodeText, Encoding.Unicode.GetBytes(text + "\0"))]);

    /// <summary>
    /// Each item gets newly allocated global memory that the clipboard takes over. The first
    /// rejected format returns false and leaves earlier ones set; the clipboard is closed in every
    /// case.
    /// </summary>
    private static bool SetData(IReadOnlyList<(uint Format, byte[] Data)> items)
    {
        if (!Open()) return false;
        try
        {
            if (!Native.EmptyClipboard()) return false;
            foreach (var (format, data) in items)
            {
                // At least one byte, so an empty item still gets a block.
                var memory = Native.GlobalAlloc(2, (nuint)Math.Max(data.Length, 1));
                var target = Native.GlobalLock(memory);
                Marshal.Copy(data, 0, target, data.Length);
                Native.GlobalUnlock(memory);
                if (Native.SetClipboardData(format, memory) == nint.Zero) return false;
            }
            return true;
        }
        finally { Native.CloseClipboard(); }
    }

    internal static class Native
    {
        [StructLayout(LayoutKind.Sequential)]
        internal struct KeyboardInput
        {
            public ushort Vk;
            public ushort Scan;
            public uint Flags;
            public uint Time;
            public nint ExtraInfo;
        }

        // Sized as the union's largest member (MOUSEINPUT) so SendInput accepts cbSize.
        [StructLayout(LayoutKind.Explicit, Size = 40)]
        internal struct Input
        {
            [FieldOffset(0)] public uint Type;
            [FieldOffset(8)] public KeyboardInput Ki;
        }

        [DllImport("user32.dll", SetLastError = true)] internal static extern bool OpenClipboard(nint owner);
        [DllImport("user32.dll")] internal static extern bool CloseClipboard();
        [DllImport("user32.dll")] internal static extern bool EmptyClipboard();
        [DllImport("user32.dll")] internal static extern uint EnumClipboardFormats(uint format);
        [DllImport("user32.dll")] internal static extern nint GetClipboardData(uint format);
        [DllImport("user32.dll")] internal static extern nint SetClipboardData(uint format, nint memory);
        [DllImport("kernel32.dll")] internal static extern nint GlobalAlloc(uint flags, nuint bytes);
        [DllImport("kernel32.dll")] internal static extern nint GlobalLock(nint memory);
        [DllImport("kernel32.dll")] internal static extern bool GlobalUnlock(nint memory);
        [DllImport("kernel32.dll")] internal static extern nuint GlobalSize(nint memory);
        [DllImport("user32.dll")] internal static extern bool IsWindow(nint window);
        [DllImport("user32.dll")] internal static extern nint GetAncestor(nint window, uint flags);
        [DllImport("user32.dll")] internal static extern uint SendInput(uint count, Input[] inputs, int size);
        [DllImport("user32.dll")] internal static extern nint SendMessageTimeout(nint window, uint message, nint wParam, nint lParam, uint flags, uint timeoutMs, out nint result);
    }
}

/// <summary>
/// Waits 50 ms after the keystrokes, then checks that the target is still in front and that its
/// thread still answers a message; failing either is logged and reported as uncertain.
/// </summary>
internal sealed class PasteDeliveryVerifier
{
    internal async Task<PasteDeliveryOutcome> VerifyAsync(nint target)
    {
        await Task.Delay(50);
        bool front = ClipboardService.InFront(target);
        // SMTO_ABORTIFHUNG: a hung target returns at once instead of after the timeout.
        bool answered = ClipboardService.Native.SendMessageTimeout(target, 0, 0, 0, 2, 1000, out _) != nint.Zero;
        if (!front || !answered)
            Log.Warning("Paste delivery uncertain (target in front {Front}, responsive {Answered})", front, answered);
        return front && answered ? PasteDeliveryOutcome.Delivered : PasteDeliveryOutcome.DeliveryUncertain;
    }
}
