/*
 * Keeps a newest-first list of executed SQL in a tab-separated text file, one entry per line, with
 * the SQL Base64-encoded so that tabs and line breaks inside it cannot split fields or lines.
 * Every Add reads the whole file, inserts at the front, trims to the cap and rewrites the whole
 * file, and Search reads it again and filters in memory. Apart from the path and the cap, no state
 * is kept between calls, so the file is the only record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlAssistant.Core.History
{
    /// <summary>
    /// Persists query execution history by serializing entries (timestamp_utc\tserver\tdatabase\tbase64_sql) to
    /// %LocalAppData%\SqlAssistant\history.log, so prior queries can be recalled for re-run without retyping.
    /// </summary>
    public sealed class QueryHistoryStore
    {
        private readonly string _filePath;
        private readonly int _maxEntries;

        public QueryHistoryStore(string filePath = null, int maxEntries = 200)
        {
            // A null path selects the default history.log under LocalAppData.
            _filePath = filePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SqlAssistant", "history.log");
            _maxEntries = maxEntries;
        }

        public void Add(string sqlText, string serverName = "", string databaseName = "")
        {
            if (string.IsNullOrWhiteSpace(sqlText))
            {
                return;
            }

            // The file order is newest first, because every new entry is inserted at index 0
            // before saving.
            var entries = LoadAll().ToList();

            // De-duplicate consecutive identical statements.
            if (entries.Count > 0 && string.Equals(entries[0].SqlText.Trim(), sqlText.Trim(), StringComparison.Ordinal))
            {
                // Only the newest entry is compared, after trimming: "SELECT 1" then " SELECT 1"
                // records once, but A, B, A records three entries.
                return;
            }

            entries.Insert(0, new QueryHistoryEntry
            {
                TimestampUtc = DateTime.UtcNow,
                ServerName = serverName ?? string.Empty,
                DatabaseName = databaseName ?? string.Empty,
                SqlText = sqlText
            });

            if (entries.Count > _maxEntries)
            {
                // With a cap of 200 and 201 entries, index 200, the oldest entry, is removed.
                entries.RemoveRange(_maxEntries, entries.Count - _maxEntries);
            }

            SaveAll(entries);
        }

        public IReadOnlyList<QueryHistoryEntry> Search(string? query = null)
        {
            var all = LoadAll();

            if (string.IsNullOrWhiteSpace(query))
            {
                // Without a search term the whole history is returned, newest first.
                return all;
            }

            var q = query.Trim();
            // A case-insensitive substring match on the SQL, server or database name keeps an
            // entry.
            return all
                .Where(e =>
                    e.SqlText.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    e.ServerName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    e.DatabaseName.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0)
                .ToList();
        }

        public void Clear()
        {
            if (File.Exists(_filePath))
            {
                File.Delete(_filePath);
            }
        }

        private List<QueryHistoryEntry> LoadAll()
        {
            var entries = new List<QueryHistoryEntry>();
            if (!File.Exists(_filePath))
            {
                return entries;
            }

            foreach (var line in File.ReadAllLines(_filePath, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var parts = line.Split('\t');
                // Lines with fewer than four fields are skipped, and any extra fields are ignored.
                if (parts.Length < 4)
                {
                    continue;
                }

                // RoundtripKind keeps the UTC kind written by the "O" format; a timestamp that
                // cannot be parsed is replaced by the current time.
                if (!DateTime.TryParse(parts[0], null, System.Globalization.DateTimeStyles.RoundtripKind, out var ts))
                {
                    ts = DateTime.UtcNow;
                }

                string sql;
                try
                {
                    // A line whose SQL field is not valid Base64 is dropped rather than ending the
                    // load.
                    sql = Encoding.UTF8.GetString(Convert.FromBase64String(parts[3]));
                }
                catch
                {
                    continue;
                }

                entries.Add(new QueryHistoryEntry
                {
                    TimestampUtc = ts,
                    ServerName = parts[1],
                    DatabaseName = parts[2],
                    SqlText = sql
                });
            }

            return entries;
        }

        private void SaveAll(IReadOnlyList<QueryHistoryEntry> entries)
        {
            var dir = Path.GetDirectoryName(_filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // "O" is the round-trip format that LoadAll parses back with RoundtripKind.
            var lines = entries.Select(e =>
                string.Format("{0:O}\t{1}\t{2}\t{3}",
                    e.TimestampUtc,
                    SanitizeTab(e.ServerName),
                    SanitizeTab(e.DatabaseName),
                    Convert.ToBase64String(Encoding.UTF8.GetBytes(e.SqlText))));

            File.WriteAllLines(_filePath, lines, Encoding.UTF8);
        }

        private static string SanitizeTab(string value)
        {
            // Tabs and line breaks in names would break the field and line split, so they become
            // spaces; the SQL needs no such step because Base64 contains none of these characters.
            return (value ?? string.Empty).Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
