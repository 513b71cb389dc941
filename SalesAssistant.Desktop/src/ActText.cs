/*
 * Turns a string that begins with an RTF header into plain text, and returns any other string
 * unchanged, with null becoming empty. Decode first runs Validate over the trimmed text, which
 * rejects unbalanced braces, a trailing lone backslash, text after the outer group and control
 * words for embedded objects, pictures, file tables or binary data. Only then is the text loaded
 * into a WPF FlowDocument. The load runs on the calling thread if it is STA, otherwise on a new
 * STA thread that Decode joins, with the outcome passed back through shared locals.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Documents;

namespace SalesAssistant.Desktop;

/// <summary>
/// Decodes RTF text to plain text. WPF's parser is isolated on an STA thread.
/// </summary>
public static class ActText
{
    public static string Decode(string value)
    {
        // The header check ignores leading whitespace and case, so "  {\RTF1 ..." is decoded while
        // plain text passes through.
        if (string.IsNullOrEmpty(value) || !value.TrimStart().StartsWith(@"{\rtf", StringComparison.OrdinalIgnoreCase))
            return value ?? "";
        string rtf = value.Trim();
        Validate(rtf);
        // Both are written inside run and read after it returns or is joined; any exception in run
        // is replaced by one InvalidDataException thrown afterwards.
        string? result = null; Exception? failure = null;
        void run()
        {
            try
            {
                // Escape non-ASCII to its exact 16-bit value so the RTF loader does not
                // reinterpret Unicode characters as wrong code points.
                static string ToAsciiSafe(string source)
                {
                    var builder = new StringBuilder(source.Length);
                    foreach (char character in source)
                    {
                        if (character > 127) builder.Append(@"\u").Append((short)character).Append('?');
                        else builder.Append(character);
                    }
                    return builder.ToString();
                }

                using var stream = new MemoryStream(Encoding.ASCII.GetBytes(ToAsciiSafe(rtf)));
                var document = new FlowDocument();
                var range = new TextRange(document.ContentStart, document.ContentEnd);
                range.Load(stream, DataFormats.Rtf);
                // Line breaks are normalized to \n and a single trailing newline is removed.
                result = range.Text.Replace("\r\n", "\n");
                if (result.EndsWith('\n')) result = result[..^1];
            }
            catch { failure = new InvalidDataException("RTF text could not be decoded safely / RTF正文无法完整解码。"); }
        }
        // WPF documents need an STA thread; Join blocks until run finishes, so result and failure
        // are set before they are read.
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA) run();
        else
        {
            var thread = new Thread(run) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start(); thread.Join();
        }
        if (failure != null) throw failure;
        return result ?? "";
    }
    private static void Validate(string value)
    {
        int depth = 0;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            // Escaped braces never reach here, so depth counts real groups only.
            if (c == '{') depth++;
            else if (c == '}') { if (--depth < 0) throw Invalid(); }
            else if (c == '\\')
            {
                // \\, \{ and \} are escapes; for a symbol such as \' the word is empty and i--
                // makes the symbol be read next as an ordinary character.
                if (++i >= value.Length) throw Invalid();
                if (value[i] is '\\' or '{' or '}') continue;
                int start = i;
                while (i < value.Length && char.IsAsciiLetter(value[i])) i++;
                string word = value[start..i]; i--;
                if (word.Equals("object", StringComparison.OrdinalIgnoreCase) || word.Equals("pict", StringComparison.OrdinalIgnoreCase) ||
                    word.Equals("objdata", StringComparison.OrdinalIgnoreCase) || word.Equals("filetbl", StringComparison.OrdinalIgnoreCase) ||
                    word.Equals("bin", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Embedded object or attachment requires review / 正文含嵌入对象或附件，需人工核对。");
            }
            // Because Decode trims the text, the outer group must close on the final character:
            // "{\rtf1 a}{b}" fails at its first }.
            if (depth == 0 && !char.IsWhiteSpace(c) && i < value.Length - 1) throw Invalid();
        }
        if (depth != 0) throw Invalid();
    }
    private static InvalidDataException Invalid() =>
        new("Malformed RTF text / RTF正文结构损坏。");
}
