/*
 * Detects the main language of a text with Windows' Extended Linguistic Services. The first call
 * looks the detection service up by its GUID and keeps the handle for later calls. Each detection
 * runs under a lock, reads the first language tag of the first result range, and frees the result
 * bag. When the lookup fails, or elscore.dll or its entry point is missing, the class marks itself
 * unavailable, reports the cause once and returns "" from then on without looking again.
 */
using System.Runtime.InteropServices;
using EvlaVo.Helpers;

namespace EvlaVo.Services.AIEnhancement;

/// <summary>
/// Windows' own language detector (the Extended Linguistic Services language-detection service).
/// Where the service is missing, onUnavailable hears why once and every answer is "".
/// </summary>
internal sealed class TextLanguageDetector(Action<string> onUnavailable) : ITextLanguageDetector
{
    /// <summary>
    /// GUID of the service to enumerate; it is copied byte for byte into unmanaged memory for the
    /// enumeration options.
    /// </summary>
    private static readonly Guid LanguageDetection = new("CF7E00B1-909B-4D95-A8F4-611F7C377702");
    /// <summary>
    /// One lock covers both the lazy service lookup and each recognition call, so the handle is set
    /// once and the service is not used from two threads at a time.
    /// </summary>
    private readonly object _gate = new();
    private IntPtr _service;
    /// <summary>
    /// Once set, EnsureService stops trying, so the callback hears about the failure only once.
    /// </summary>
    private bool _unavailable;

    public string TopLanguage(string text)
    {
        lock (_gate)
        {
            // Blank or whitespace-only text returns "" without touching the service or triggering
            // the lookup.
            if (string.IsNullOrWhiteSpace(text) || !EnsureService()) return "";
            // The bag's Size field is set to the struct size before the call, as the API reads it.
            var bag = new PropertyBag { Size = (nuint)Marshal.SizeOf<PropertyBag>() };
            // A non-zero HRESULT returns before the try, so a bag the call did not fill is never
            // freed.
            if (MappingRecognizeText(_service, text, (uint)text.Length, 0, IntPtr.Zero, ref bag) != 0) return "";
            try
            {
                // A result with no ranges means no language was found.
                if (bag.RangesCount == 0) return "";
                // Only the first range is read, and PtrToStringUni stops at the first null, so
                // just the best tag is copied out before the bag is freed.
                var range = Marshal.PtrToStructure<DataRange>(bag.ResultRanges);
                // The range's data is a double-null-terminated list of language tags, best first.
                return Marshal.PtrToStringUni(range.Data) ?? "";
            }
            finally
            {
                MappingFreePropertyBag(ref bag);
            }
        }
    }

    /// <summary>
    /// Returns true when a handle is already held, false once marked unavailable, and otherwise
    /// tries the lookup once.
    /// </summary>
    private bool EnsureService()
    {
        if (_service != IntPtr.Zero) return true;
        if (_unavailable) return false;
        string cause;
        try
        {
            // The 16-byte GUID buffer is needed only for the enumeration call and is released
            // right after it, before the result is checked.
            var guid = Marshal.AllocHGlobal(16);
            Marshal.Copy(LanguageDetection.ToByteArray(), 0, guid, 16);
            var options = new EnumOptions { Size = (nuint)Marshal.SizeOf<EnumOptions>(), Guid = guid };
            var hr = MappingGetServices(ref options, out var services, out var count);
            Marshal.FreeHGlobal(guid);
            // Only a zero HRESULT with at least one service counts; the pointer to the enumerated
            // services is kept as the handle used by MappingRecognizeText.
            if (hr == 0 && count > 0)
            {
                _service = services;
                return true;
            }
            // The HRESULT is shown as eight hex digits, for example "no detection service
            // (0x80070002)".
            cause = $"no detection service (0x{hr:X8})";
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            cause = ex.GetType().Name;
        }
        // Both failure paths arrive here, so the flag is set before the single notification.
        _unavailable = true;
        onUnavailable(cause);
        return false;
    }

    /// <summary>
    /// Sequential layouts whose field order and sizes follow the native structs; reordering a field
    /// would shift every later one.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EnumOptions
    {
        public nuint Size;
        public IntPtr Category, InputLanguage, OutputLanguage, InputScript, OutputScript, InputContentType, OutputContentType;
        public IntPtr Guid;
        public uint Flags;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyBag
    {
        public nuint Size;
        public IntPtr ResultRanges;
        public uint RangesCount;
        public IntPtr ServiceData;
        public uint ServiceDataSize;
        public IntPtr CallerData;
        public uint CallerDataSize;
        public IntPtr Context;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DataRange
    {
        public uint StartIndex, EndIndex;
        public IntPtr Description;
        public uint DescriptionLength;
        public IntPtr Data;
        public uint DataSize;
        public IntPtr ContentType, ActionIds;
        public uint ActionsCount;
        public IntPtr ActionDisplayNames;
    }

    [DllImport("elscore.dll")]
    private static extern int MappingGetServices(ref EnumOptions options, out IntPtr services, out uint count);

    /// <summary>
    /// Unicode charset marshals the text as UTF-16, so text.Length is the character count the
    /// service expects.
    /// </summary>
    [DllImport("elscore.dll", CharSet = CharSet.Unicode)]
    private static extern int MappingRecognizeText(IntPtr service, string text, uint length, uint index, IntPtr options, ref PropertyBag bag);

    [DllImport("elscore.dll")]
    private static extern int MappingFreePropertyBag(ref PropertyBag bag);
}
