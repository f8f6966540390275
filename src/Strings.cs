using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

/// <summary>
/// The program's text by number, in the current language. A language's table is the file
/// Content/Strings/LANGUAGE.txt, one "number=text" line an entry, with "\n" for a line break in
/// the text. A number the table lacks, or any number without a table, gives the number as text.
/// </summary>
internal static class Strings
{
    private static Dictionary<int, string> _table = new Dictionary<int, string>();

    public static void SetLanguage(string language)
    {
        Dictionary<int, string> table = new Dictionary<int, string>();
        string path = Path.Combine(AppContext.BaseDirectory, "Content", "Strings", language + ".txt");
        if (File.Exists(path))
        {
            foreach (string line in File.ReadLines(path))
            {
                int separator = line.IndexOf('=');
                if (separator > 0 && int.TryParse(line.Substring(0, separator), NumberStyles.Integer, CultureInfo.InvariantCulture, out int id))
                    table[id] = line.Substring(separator + 1).Replace("\\n", "\n");
            }
        }
        _table = table;
    }

    /// <summary>
    /// The languages that have a table, by the table's name.
    /// </summary>
    public static IEnumerable<string> Languages()
    {
        string folder = Path.Combine(AppContext.BaseDirectory, "Content", "Strings");
        if (!Directory.Exists(folder))
            yield break;
        foreach (string path in Directory.EnumerateFiles(folder, "*.txt"))
            yield return Path.GetFileNameWithoutExtension(path);
    }

    public static string Get(int id)
    {
        return _table.TryGetValue(id, out string text) ? text : id.ToString(CultureInfo.InvariantCulture);
    }
}
