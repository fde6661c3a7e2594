/*
 * Parses VDF-style key/value text into a tree of VdfNode objects, where each quoted or bare key is
 * followed by either a string value or a braced block of children. Next advances a shared index
 * through the text, skipping whitespace and // comments, and returns one token. ParseBlock calls
 * it for each key and value, recursing into blocks and returning at a closing brace or at the end
 * of input.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using Melrizo.Core;
using Melrizo.Models;

namespace Melrizo.Services.Stores;

public sealed class VdfNode
{
    public string? Value { get; set; }
    /// <summary>
    /// Keys compare without regard to case, and a repeated key replaces the earlier entry.
    /// </summary>
    public Dictionary<string, VdfNode> Children { get; } = new(StringComparer.OrdinalIgnoreCase);
    public VdfNode? Child(string key) => Children.TryGetValue(key, out var n) ? n : null;
    public string? Str(string key) => Child(key)?.Value;
}

public static class Vdf
{
    public static VdfNode Parse(string text)
    {
        var i = 0;
        var root = new VdfNode();
        ParseBlock(text, ref i, root, 0);
        return root;
    }

    private static void ParseBlock(string s, ref int i, VdfNode node, int depth)
    {
        // Blocks nested deeper than 32 levels are left unparsed, which bounds the recursion.
        if (depth > 32) return;
        for (; ; )
        {
            switch (Next(s, ref i, out var key))
            {
                case Tok.End: case Tok.Close: return;
                // A brace where a key is expected is skipped, so input wrapped in an outer brace
                // pair still parses.
                case Tok.Open: continue;
                default:
                    switch (Next(s, ref i, out var val))
                    {
                        case Tok.Str:
                            node.Children[key!] = new VdfNode { Value = val };
                            break;
                        case Tok.Open:
                            var child = new VdfNode();
                            ParseBlock(s, ref i, child, depth + 1);
                            node.Children[key!] = child;
                            break;
                        // A key followed by a closing brace or the end of input ends this block
                        // without adding the key.
                        default: return;
                    }
                    break;
            }
        }
    }

    private enum Tok { Str, Open, Close, End }

    private static Tok Next(string s, ref int i, out string text)
    {
        text = "";
        while (i < s.Length)
        {
            var c = s[i];
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '/')
            {
                while (i < s.Length && s[i] != '\n') i++;
                continue;
            }
            break;
        }
        if (i >= s.Length) return Tok.End;
        var ch = s[i];
        if (ch == '{') { i++; return Tok.Open; }
        if (ch == '}') { i++; return Tok.Close; }
        if (ch == '"')
        {
            i++;
            var sb = new StringBuilder();
            while (i < s.Length && s[i] != '"')
            {
                if (s[i] == '\\' && i + 1 < s.Length)
                {
                    i++;
                    // Only \n and \t are translated; any other escaped character is kept as
                    // itself, so \" yields a quote and \\ a backslash.
                    sb.Append(s[i] switch { 'n' => '\n', 't' => '\t', var o => o });
                }
                else sb.Append(s[i]);
                i++;
            }
            i++;
            text = sb.ToString();
            return Tok.Str;
        }
        // An unquoted token runs until whitespace or a brace.
        var start = i;
        while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '{' && s[i] != '}') i++;
        text = s[start..i];
        return Tok.Str;
    }
}
