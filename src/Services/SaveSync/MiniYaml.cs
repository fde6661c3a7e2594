using System.Collections.Generic;
using System.IO;

namespace Melrizo.Services.SaveSync;

/// <summary>
/// A minimal reader for the nested YAML that Ludusavi publishes. It reads the
/// manifest into plain maps and lists, because the field it wants — where a game
/// saves — sits several levels deep and a library for one field would be a lot of
/// machinery around a few nested dictionaries.
///
/// The manifest uses neither the YAML merge key nor flow collections, and it
/// repeats no key at one level, so this reads maps as unique-key mappings.
/// </summary>
public static class MiniYaml
{
    /// <summary>
    /// Indent counts spaces only, so a line indented with tabs reads as column 0 with the tabs left
    /// in its text.
    /// </summary>
    public readonly record struct Line(int Indent, string Text);

    /// <summary>
    /// Splits a document into blocks, one per top-level key.
    /// A block is returned as the lines that belonged to it, so a game's entry can
    /// be read on its own instead of holding the whole several-megabyte manifest.
    /// </summary>
    public static IEnumerable<List<Line>> TopLevelBlocks(TextReader reader)
    {
        var current = new List<Line>();
        string? raw;
        while ((raw = reader.ReadLine()) != null)
        {
            // Trailing whitespace is dropped so that a key followed by spaces still ends in ':',
            // and a line of spaces counts as empty.
            var trimmed = raw.TrimEnd();
            if (trimmed.Length == 0) continue;

            var indent = 0;
            while (indent < trimmed.Length && trimmed[indent] == ' ') indent++;

            var content = trimmed[indent..];
            if (content.StartsWith('#')) continue;

            // A document start marker belongs to a file, not to a block, and
            // reading it as one would open a map with no key and poison the rest.
            if (indent == 0 && (content is "---" or "...")) continue;

            // Any line at column 0 closes the block before it. The first such line has nothing to
            // close, so no empty block is yielded.
            if (indent == 0 && current.Count > 0)
            {
                yield return current;
                current = new();
            }
            current.Add(new Line(indent, content));
        }
        // The last block has no later top-level line to flush it.
        if (current.Count > 0) yield return current;
    }

    /// <summary>Reads one top-level block into nested dictionaries and lists.</summary>
    public static Dictionary<string, object?> ParseBlock(List<Line> lines)
    {
        var i = 0;
        // An empty block gives an empty map. Otherwise the first line's column becomes the map's
        // column, so a block need not start at 0.
        return ParseMap(lines, ref i, lines.Count > 0 ? lines[0].Indent : 0);
    }

    private static bool IsItem(string text) =>
        text == "-" || text.StartsWith("- ", StringComparison.Ordinal);

    private static object? ParseNode(List<Line> lines, ref int i, int indent)
    {
        // Running out of lines, or meeting a shallower line, means the value is absent and reads
        // as null.
        if (i >= lines.Count || lines[i].Indent < indent) return null;
        return IsItem(lines[i].Text) ? ParseSequence(lines, ref i, lines[i].Indent)
                                     : ParseMap(lines, ref i, lines[i].Indent);
    }

    private static Dictionary<string, object?> ParseMap(List<Line> lines, ref int i, int indent)
    {
        var map = new Dictionary<string, object?>(StringComparer.Ordinal);

        while (i < lines.Count)
        {
            var line = lines[i];
            if (line.Indent < indent) break;
            // A deeper line here belongs to no key, because its key already had a scalar, so it is
            // skipped. An item at the map's own column ends the map so the enclosing sequence can
            // read it.
            if (line.Indent > indent || IsItem(line.Text))
            {
                if (line.Indent == indent) break;
                i++;
                continue;
            }

            i++;
            // The line is already consumed, so a line without key shape is dropped rather than
            // read again.
            if (TrySplitKey(line.Text, out var key, out var rest))
                map[key] = ParseValue(lines, ref i, indent, rest);
        }
        return map;
    }

    private static object? ParseValue(List<Line> lines, ref int i, int indent, string rest)
    {
        // An empty value may be nested beneath its key, or a sequence that starts
        // at the key's own indentation, which YAML allows.
        if (rest.Length == 0)
        {
            // For example, "files:" followed by "- a" at the same column gives a list holding "a".
            if (i < lines.Count && (lines[i].Indent > indent ||
                (lines[i].Indent == indent && IsItem(lines[i].Text))))
            {
                return ParseNode(lines, ref i, lines[i].Indent);
            }
            return null;
        }

        // Block scalars would swallow the lines beneath them as text, so their
        // body is skipped and the value reads as empty.
        if (rest[0] is '>' or '|')
        {
            while (i < lines.Count && lines[i].Indent > indent) i++;
            // The value is the empty string, not null, so the key still reads as present with a
            // value.
            return "";
        }

        return ParseInline(rest);
    }

    private static List<object?> ParseSequence(List<Line> lines, ref int i, int indent)
    {
        var list = new List<object?>();

        while (i < lines.Count)
        {
            var line = lines[i];
            if (line.Indent < indent) break;
            // Lines deeper than the item column that no item consumed are passed over.
            if (line.Indent > indent) { i++; continue; }
            // A plain line at this column belongs to the enclosing map, so the list ends here.
            if (!IsItem(line.Text)) break;

            i++;
            var rest = line.Text.Length > 2 ? line.Text[2..].TrimStart() : "";
            // An item at column 4 written "-   path: x" gives 4 + 2 + 2 = 8, the column "path"
            // starts on.
            var itemIndent = indent + 2 + (line.Text.Length > 2
                ? line.Text[2..].Length - line.Text[2..].TrimStart().Length : 0);

            if (rest.Length == 0)
            {
                list.Add(i < lines.Count && lines[i].Indent > indent
                    ? ParseNode(lines, ref i, lines[i].Indent)
                    : null);
                continue;
            }

            // "- key: value" sits as a map inside the item, with that map's body
            // continuing at the column the first key starts on, not where the
            // item begins — so the rest of the map is read at that column.
            if (TrySplitKey(rest, out var key, out var valueRest))
            {
                var entry = new Dictionary<string, object?>(StringComparer.Ordinal)
                {
                    [key] = ParseValue(lines, ref i, itemIndent, valueRest),
                };
                // Only a plain key line at that column continues the item's map. An item there
                // ends the entry.
                if (i < lines.Count && lines[i].Indent == itemIndent &&
                    !IsItem(lines[i].Text))
                {
                    foreach (var (k, v) in ParseMap(lines, ref i, itemIndent))
                        entry[k] = v;
                }
                list.Add(entry);
                continue;
            }

            list.Add(ParseInline(rest));
        }
        return list;
    }

    /// <summary>
    /// Splits "key: value" at the first colon space that is not inside quotes.
    /// Keys are quoted when they would otherwise read as another value type.
    /// </summary>
    public static bool TrySplitKey(string text, out string key, out string rest)
    {
        key = "";
        rest = "";
        if (text.Length == 0) return false;

        int valueStart;
        if (text[0] is '"' or '\'')
        {
            var end = ReadQuoted(text, 0, out key);
            // A quoted key must be closed and followed at once by ':', so a space before the colon
            // means this is not a key.
            if (end < 0 || end >= text.Length || text[end] != ':') return false;
            valueStart = end + 1;
        }
        else
        {
            // The search is for ": " so that a colon with no space after it, such as a drive
            // letter, stays part of the key.
            var colon = text.IndexOf(": ", StringComparison.Ordinal);
            if (colon < 0)
            {
                // A key whose value sits on the following lines ends with a bare colon.
                if (!text.EndsWith(':')) return false;
                colon = text.Length - 1;
            }
            key = text[..colon];
            valueStart = colon + 1;
        }

        // After a quoted key the colon must end the line or be followed by a space, so "'a':b" is
        // not a key.
        if (valueStart < text.Length && text[valueStart] != ' ') return false;

        rest = valueStart < text.Length ? text[valueStart..].Trim() : "";
        // Here the text is already trimmed, so a value starting with '#' is only a comment and the
        // value becomes empty.
        if (rest.StartsWith('#')) rest = "";
        return true;
    }

    private static object? ParseInline(string text)
    {
        text = text.Trim();

        if (text == "{}" || text.StartsWith('{') && text.EndsWith('}'))
            return new Dictionary<string, object?>(StringComparer.Ordinal);

        if (text == "[]") return new List<object?>();
        if (text.StartsWith('[') && text.EndsWith(']'))
        {
            // Items are split on every comma and empty pieces are dropped, so "[a, , 'b']" gives
            // "a" and "b".
            return text[1..^1].Split(',')
                .Select(p => (object?)Unquote(p.Trim()))
                .Where(p => p is string s && s.Length > 0)
                .ToList();
        }

        // Only these two spellings read as null. "Null" or "NULL" stay strings.
        if (text is "~" or "null") return null;
        return Unquote(text);
    }

    /// <summary>Removes quotes and a trailing comment from a scalar.</summary>
    private static string Unquote(string text)
    {
        if (text.Length > 0 && (text[0] is '"' or '\''))
        {
            // Anything after the closing quote, a comment included, is ignored.
            ReadQuoted(text, 0, out var quoted);
            return quoted;
        }

        // A '#' needs a space before it to start a comment, so "a#b" keeps its '#'.
        var comment = text.IndexOf(" #", StringComparison.Ordinal);
        return comment >= 0 ? text[..comment].TrimEnd() : text;
    }

    /// <summary>
    /// Reads a scalar that starts with a quote and returns the offset after it.
    /// Inside double quotes a backslash starts an escape; inside single quotes
    /// the only escape is a doubled quote.
    /// </summary>
    private static int ReadQuoted(string text, int start, out string value)
    {
        var quote = text[start];
        var i = start + 1;
        var sb = new System.Text.StringBuilder();

        while (i < text.Length)
        {
            var c = text[i];
            if (quote == '\'')
            {
                if (c == '\'' && i + 1 < text.Length && text[i + 1] == '\'')
                {
                    sb.Append('\'');
                    i += 2;
                    continue;
                }
                if (c == '\'') { value = sb.ToString(); return i + 1; }
                sb.Append(c);
                i++;
                continue;
            }

            if (c == '"') { value = sb.ToString(); return i + 1; }
            // A backslash that is the last character is not an escape and is kept as written.
            if (c == '\\' && i + 1 < text.Length)
            {
                var escape = text[i + 1];
                i += 2;
                switch (escape)
                {
                    case 'n': sb.Append('\n'); continue;
                    case 't': sb.Append('\t'); continue;
                    case '0': sb.Append('\0'); continue;
                    case 'x' when i + 2 <= text.Length && int.TryParse(
                        text.AsSpan(i, 2), System.Globalization.NumberStyles.HexNumber, null, out var hex):
                        sb.Append((char)hex);
                        i += 2;
                        continue;
                    case 'u' when i + 4 <= text.Length && int.TryParse(
                        text.AsSpan(i, 4), System.Globalization.NumberStyles.HexNumber, null, out var hex16):
                        sb.Append((char)hex16);
                        i += 4;
                        continue;
                    case 'U' when i + 8 <= text.Length && int.TryParse(
                        text.AsSpan(i, 8), System.Globalization.NumberStyles.HexNumber, null, out var hex32):
                        sb.Append(char.ConvertFromUtf32(hex32));
                        i += 8;
                        continue;
                }
                sb.Append(escape);
                continue;
            }

            sb.Append(c);
            i++;
        }
        value = sb.ToString();
        // -1 means no closing quote was found. The text read so far is still returned in value.
        return -1;
    }
}
