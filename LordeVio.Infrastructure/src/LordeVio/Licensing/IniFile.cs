/*
 * Reads and writes single key=value entries in an INI-style text file, where each entry belongs to
 * the nearest [section] header above it, and section and key names match case-insensitively. Read
 * rescans the whole file on every call. Write loads every line, edits or appends in memory and
 * then rewrites the file, so untouched lines, including comments and blanks, keep their order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LordeVio.Licensing;

/// <summary>Çok basit INI okuyucu/yazıcı (config dosyaları için).</summary>
public static class IniFile
{
    public static string? Read(string path, string section, string key)
    {
        // A missing file reads like a missing key: the result is null, not an exception.
        if (!File.Exists(path)) return null;
        string? current = null;
        foreach (var raw in File.ReadAllLines(path))
        {
            var line = raw.Trim();
            if (line.Length == 0 || line[0] == '#' || line[0] == ';') continue;
            // A header switches the current section, so key lines before any header have no
            // section and never match.
            if (line[0] == '[' && line[^1] == ']') { current = line[1..^1].Trim(); continue; }
            var eq = line.IndexOf('=');
            // eq > 0 rejects lines that start with '='. Only the first '=' splits the line, so
            // "a=b=c" yields "b=c", and the first match in the file is returned.
            if (eq > 0 && string.Equals(current, section, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(line[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
                return line[(eq + 1)..].Trim();
        }
        return null;
    }

    public static void Write(string path, string section, string key, string value)
    {
        var lines = File.Exists(path) ? File.ReadAllLines(path).ToList() : new List<string>();
        // start is the index of the first header naming the section. end is the index of the next
        // header after it, or the line count when the section runs to the end of the file.
        int start = -1, end = lines.Count;
        for (int i = 0; i < lines.Count; i++)
        {
            var t = lines[i].Trim();
            if (t.StartsWith('[') && t.EndsWith(']'))
            {
                if (start >= 0) { end = i; break; }
                if (string.Equals(t[1..^1].Trim(), section, StringComparison.OrdinalIgnoreCase)) start = i;
            }
        }
        if (start < 0)
        {
            // Adds a blank separator line unless the file is empty or already ends with a blank
            // line.
            if (lines.Count > 0 && lines[^1].Trim().Length > 0) lines.Add("");
            lines.Add("[" + section + "]");
            lines.Add(key + "=" + value);
        }
        else
        {
            bool replaced = false;
            for (int i = start + 1; i < end; i++)
            {
                var t = lines[i].Trim();
                var eq = t.IndexOf('=');
                // Commented-out keys are never replaced, and a replaced line is rewritten as
                // key=value, which drops its original spacing.
                if (eq > 0 && t[0] != ';' && t[0] != '#' &&
                    string.Equals(t[..eq].Trim(), key, StringComparison.OrdinalIgnoreCase))
                { lines[i] = key + "=" + value; replaced = true; break; }
            }
            if (!replaced)
            {
                // bölüm sonundaki boş satırların önüne ekle
                int insert = end;
                while (insert > start + 1 && lines[insert - 1].Trim().Length == 0) insert--;
                // Example: a header at 0, a key at 1, a blank at 2 and the next header at 3 give
                // end 3 and insert 2, so the new key follows the existing key and the blank stays
                // before the next header.
                lines.Insert(insert, key + "=" + value);
            }
        }
        File.WriteAllLines(path, lines);
    }
}
