/*
 * Reads the release notes embedded in an assembly and turns them into a list of releases, newest
 * order kept as written. Load finds the resource stream and passes its whole text to Parse. Any
 * failure along the way yields an empty list. Parse walks the text line by line, holding the
 * current release's version, date and change list in locals until the next header or the end of
 * the text makes Flush emit it.
 */
namespace SelroNix.Ui;

/// <summary>
/// One release from the embedded release notes (<c>SelroNix.Updates.md</c>).
/// Parsing is deliberately tolerant: a missing or malformed notes file degrades to
/// "no notes", never to a crash.
/// </summary>
public sealed record ReleaseNote(string Version, string Date, IReadOnlyList<string> Changes);

public static class ReleaseNotes
{
    /// <summary>The embedded resource name.</summary>
    public const string ResourceName = "SelroNix.Updates.md";

    /// <summary>
    /// Loads from an assembly's embedded resource — the assembly holding the markdown,
    /// normally the executable. Defaults to the entry assembly.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Load(System.Reflection.Assembly? assembly = null)
    {
        try
        {
            // GetEntryAssembly can return null, and the null-conditional call then yields a null
            // stream and so an empty list.
            assembly ??= System.Reflection.Assembly.GetEntryAssembly();
            using var stream = assembly?.GetManifestResourceStream(ResourceName);
            if (stream is null) return [];
            using var reader = new StreamReader(stream);
            return Parse(reader.ReadToEnd());
        }
        catch
        {
            // This also catches exceptions thrown by Parse, so bad text ends as an empty list
            // rather than an error.
            return [];
        }
    }

    /// <summary>
    /// Parses markdown shaped <c>## version - date</c> headers each followed by
    /// <c>- change</c> bullets; continuation lines (indented) extend the preceding bullet.
    /// Other lines are ignored.
    /// </summary>
    public static IReadOnlyList<ReleaseNote> Parse(string markdown)
    {
        var notes = new List<ReleaseNote>();
        string? version = null;
        string? date = null;
        List<string>? changes = null;

        void Flush()
        {
            // The version and the change list are always set together, so the list is non-null
            // whenever a header has been seen; nothing is added before the first header.
            if (version is not null) notes.Add(new ReleaseNote(version, date ?? "", changes!));
        }

        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            // Trimming the end also drops stray carriage returns and trailing spaces before any
            // prefix test.
            var line = raw.TrimEnd();
            if (line.StartsWith("## "))
            {
                Flush();
                var heading = line[3..].Trim();
                // Only the first " - " splits the heading, so "2.1 - a - b" gives version "2.1"
                // and date "a - b", while "2.1" alone gives an empty date.
                var dash = heading.IndexOf(" - ", StringComparison.Ordinal);
                version = (dash < 0 ? heading : heading[..dash]).Trim();
                date = dash < 0 ? "" : heading[(dash + 3)..].Trim();
                changes = [];
            }
            else if (changes is not null && line.TrimStart().StartsWith("- ") && !char.IsWhiteSpace(line, 0))
            {
                changes.Add(line.TrimStart()[2..].Trim());
            }
            else if (changes is not null && changes.Count > 0 && line.Length > 0 && char.IsWhiteSpace(line, 0))
            {
                // Indented continuation of the previous bullet.
                changes[^1] += " " + line.Trim();
            }
        }

        // The last release has no following header, so it is emitted here.
        Flush();
        return notes;
    }
}
