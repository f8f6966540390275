using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

/// <summary>
/// The high-score records behind the title screen's tables: one table per mode and custom flag,
/// highest score first, kept in a file in the data directory.
/// </summary>
internal static class NetworkClient
{
    public class ScoreRow
    {
        public string Name;
        public int Score;
        public int StartLevel;
        public bool IsCompleted;
        public int Level;
        public ConnectionState Mode;
        public bool IsCustom;
    }

    /// <summary>
    /// The rows a table keeps, as many as the title screen lists.
    /// </summary>
    private const int TableSize = 8;

    private static string FilePath => Path.Combine(SettingsStore.DataDirectory, "scores.dat");

    /// <summary>
    /// When the records last changed; the title screen redraws its tables when this moves.
    /// </summary>
    public static DateTime LastSaved => File.Exists(FilePath) ? File.GetLastWriteTimeUtc(FilePath) : DateTime.MinValue;

    public static IEnumerable<ScoreRow> EnumerateRecords(ConnectionState mode, bool custom, int count)
    {
        return ReadRecords().Where(row => row.Mode == mode && row.IsCustom == custom).Take(count);
    }

    /// <summary>
    /// True when the score earns a place in its table: the table has room, or the score beats its
    /// lowest row.
    /// </summary>
    public static bool IsScoreBeaten(ConnectionState mode, bool custom, int score)
    {
        List<ScoreRow> table = EnumerateRecords(mode, custom, TableSize).ToList();
        return table.Count < TableSize || score > table[table.Count - 1].Score;
    }

    public static void SaveRecord(ScoreRow record)
    {
        List<ScoreRow> rows = ReadRecords();
        rows.Add(record);
        // A stable sort keeps an older row ahead of a newer one with the same score.
        rows = rows.OrderByDescending(row => row.Score).GroupBy(row => (row.Mode, row.IsCustom)).SelectMany(table => table.Take(TableSize)).ToList();
        using (BinaryWriter writer = new BinaryWriter(File.Create(FilePath)))
        {
            writer.Write(rows.Count);
            foreach (ScoreRow row in rows)
            {
                writer.Write(row.Name ?? string.Empty);
                writer.Write(row.Score);
                writer.Write(row.StartLevel);
                writer.Write(row.IsCompleted);
                writer.Write(row.Level);
                writer.Write((byte)row.Mode);
                writer.Write(row.IsCustom);
            }
        }
    }

    private static List<ScoreRow> ReadRecords()
    {
        List<ScoreRow> rows = new List<ScoreRow>();
        if (!File.Exists(FilePath))
            return rows;
        using (BinaryReader reader = new BinaryReader(File.OpenRead(FilePath)))
        {
            for (int count = reader.ReadInt32(); count > 0; count--)
            {
                rows.Add(new ScoreRow
                {
                    Name = reader.ReadString(),
                    Score = reader.ReadInt32(),
                    StartLevel = reader.ReadInt32(),
                    IsCompleted = reader.ReadBoolean(),
                    Level = reader.ReadInt32(),
                    Mode = (ConnectionState)reader.ReadByte(),
                    IsCustom = reader.ReadBoolean()
                });
            }
        }
        return rows;
    }
}
