using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Serilog;
using Windows.ApplicationModel.DataTransfer;

namespace EvlaVo.Services.Context;

/// <summary>A PNG of one window's screen area, handed to a vision-capable prompt as context.</summary>
internal sealed class ScreenCaptureService
{
    [StructLayout(LayoutKind.Sequential)]
    private struct Rect { public int Left, Top, Right, Bottom; }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GetWindowRect(IntPtr hWnd, out Rect rect);

    /// <summary>Null when the window is gone or has no visible area.</summary>
    public byte[]? CaptureWindowPng(IntPtr window)
    {
        if (!GetWindowRect(window, out var r) || r.Right <= r.Left || r.Bottom <= r.Top) return null;
        try
        {
            using var bitmap = new Bitmap(r.Right - r.Left, r.Bottom - r.Top);
            using (var g = Graphics.FromImage(bitmap))
                g.CopyFromScreen(r.Left, r.Top, 0, 0, bitmap.Size);
            using var png = new MemoryStream();
            bitmap.Save(png, ImageFormat.Png);
            return png.ToArray();
        }
        catch (Exception ex) when (ex is ExternalException or ArgumentException)
        {
            Log.Warning(ex, "Screen capture failed");
            return null;
        }
    }
}

/// <summary>
/// Reads the foreground application's selection by sending it Ctrl+C, then puts the earlier clipboard text back.
/// Runs on the UI thread, which owns the clipboard.
/// </summary>
internal sealed class SelectedTextService
{
    private const byte VkControl = 0x11, VkC = 0x43;
    private const uint KeyUp = 2;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extraInfo);

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();

    /// <summary>"" when nothing is selected: the clipboard then never changes and is left alone.</summary>
    public async Task<string> GetSelectedTextAsync()
    {
        var before = await ReadTextAsync();
        var sequence = GetClipboardSequenceNumber();
        keybd_event(VkControl, 0, 0, 0);
        keybd_event(VkC, 0, 0, 0);
        keybd_event(VkC, 0, KeyUp, 0);
        keybd_event(VkControl, 0, KeyUp, 0);
        for (var i = 0; i < 10 && GetClipboardSequenceNumber() == sequence; i++) await Task.Delay(30);
        if (GetClipboardSequenceNumber() == sequence) return "";
        var selected = await ReadTextAsync() ?? "";
        if (before != null)
        {
            var package = new DataPackage();
            package.SetText(before);
            Clipboard.SetContent(package);
        }
        return selected;
    }

    private static async Task<string?> ReadTextAsync()
    {
        var content = Clipboard.GetContent();
        return content.Contains(StandardDataFormats.Text) ? await content.GetTextAsync() : null;
    }
}
