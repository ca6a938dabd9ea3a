/*
 * Saves a list page's rows as a CSV file: asks where with the Windows save dialog, owned by the
 * dashboard window, then writes a header line and one line per row. A value holding a comma, a
 * quote or a line break is quoted, with its quotes doubled. A cancelled dialog gives null.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Sluice.Services;

public static class CsvExport
{
    /// <summary>The chosen path once written, or null when the person cancelled.</summary>
    public static string? Save(nint owner, string fileName, IReadOnlyList<string> headers, IEnumerable<object?[]> rows)
    {
        var path = AskPath(owner, fileName);
        if (path is null) return null;
        var csv = new StringBuilder();
        csv.AppendLine(Line(headers));
        foreach (var row in rows) csv.AppendLine(Line(row.Select(v => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture))));
        File.WriteAllText(path, csv.ToString(), new UTF8Encoding(true));
        return path;
    }

    private static string Line(IEnumerable<string?> values) => string.Join(",", values.Select(v =>
        v is null ? "" : v.IndexOfAny([',', '"', '\r', '\n']) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v));

    private static string? AskPath(nint owner, string fileName)
    {
        var buffer = new char[1024];
        fileName.CopyTo(0, buffer, 0, Math.Min(fileName.Length, buffer.Length - 1));
        var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            var dialog = new OpenFileName
            {
                StructSize = Marshal.SizeOf<OpenFileName>(),
                Owner = owner,
                Filter = "CSV files (*.csv)\0*.csv\0All files (*.*)\0*.*\0\0",
                File = handle.AddrOfPinnedObject(),
                MaxFile = buffer.Length,
                DefaultExtension = "csv",
                Flags = 0x2 | 0x800 | 0x80000, // overwrite prompt, path must exist, explorer style
            };
            return GetSaveFileNameW(ref dialog) ? new string(buffer, 0, Array.IndexOf(buffer, '\0')) : null;
        }
        finally { handle.Free(); }
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct OpenFileName
    {
        public int StructSize;
        public nint Owner;
        public nint Instance;
        public string Filter;
        public nint CustomFilter;
        public int MaxCustomFilter;
        public int FilterIndex;
        public nint File;
        public int MaxFile;
        public nint FileTitle;
        public int MaxFileTitle;
        public string? InitialDirectory;
        public string? Title;
        public int Flags;
        public short FileOffset;
        public short FileExtension;
        public string DefaultExtension;
        public nint CustomData;
        public nint Hook;
        public string? TemplateName;
        public nint Reserved;
        public int ReservedNumber;
        public int FlagsEx;
    }

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetSaveFileNameW(ref OpenFileName dialog);
}
