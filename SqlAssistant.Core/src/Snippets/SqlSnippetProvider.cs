/*
 * Expands short typed words into SQL text, using built-in snippets merged with user snippets kept
 * in a file. Custom snippets are stored one per line as the key, a tab, and the value's UTF-8
 * bytes in Base64, so multi-line values fit on a single line. GetCustomSnippets caches the default
 * file's contents under a lock on first use, and SaveCustomSnippets to the default path replaces
 * that cache. GetAllSnippets builds a fresh merged dictionary on every call, with custom entries
 * overriding built-in ones, and TryExpand looks up the word left of the caret in it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SqlAssistant.Core.Snippets
{
    /// <summary>
    /// Built-in and user-custom selectable SQL text shortcode snippets expansions.
    /// </summary>
    public static class SqlSnippetProvider
    {
        /// <summary>
        /// Keys compare case-insensitively, so "SSF" expands like "ssf"; the "be" value uses "\r\n"
        /// line breaks.
        /// </summary>
        private static readonly Dictionary<string, string> BuiltInSnippets = new(StringComparer.OrdinalIgnoreCase)
        {
            { "ssf", "SELECT * FROM " },
            { "st100", "SELECT TOP (100) * FROM " },
            { "scf", "SELECT COUNT(*) FROM " },
            { "ct", "CREATE TABLE " },
            { "ii", "INSERT INTO " },
            { "df", "DELETE FROM " },
            { "up", "UPDATE " },
            { "ob", "ORDER BY " },
            { "gb", "GROUP BY " },
            { "ij", "INNER JOIN " },
            { "lj", "LEFT JOIN " },
            { "rj", "RIGHT JOIN " },
            { "be", "BEGIN\r\n    \r\nEND" }
        };

        /// <summary>
        /// Null until GetCustomSnippets is called without a path or SaveCustomSnippets writes the
        /// default path; after that it holds the default file's snippets.
        /// </summary>
        private static Dictionary<string, string>? _customCache;
        private static readonly object Sync = new();

        /// <summary>
        /// Gets user defined file paths under %LOCALAPPDATA%\SqlAssistant\snippets.cfg.
        /// </summary>
        public static string DefaultCustomFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SqlAssistant",
                    "snippets.cfg");
            }
        }

        /// <summary>
        /// Provides merged lookup dictionary of built-in and custom snippets.
        /// </summary>
        public static IReadOnlyDictionary<string, string> Snippets => GetAllSnippets();

        /// <summary>
        /// Combines built-in snippets with custom snippets. Custom overrides duplicates.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetAllSnippets()
        {
            // Copying into a new dictionary leaves BuiltInSnippets unchanged. A custom key equal
            // to a built-in one, ignoring case, replaces its value. The merge runs again on every
            // Snippets read and every TryExpand.
            var all = new Dictionary<string, string>(BuiltInSnippets, StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in GetCustomSnippets())
            {
                all[kvp.Key] = kvp.Value;
            }

            return all;
        }

        /// <summary>
        /// Loads or lazy-loads custom shortcode dictionary items.
        /// </summary>
        public static IReadOnlyDictionary<string, string> GetCustomSnippets(string? filePath = null)
        {
            if (filePath != null)
            {
                // An explicit path is read from disk each time and never cached.
                return LoadCustomSnippetsFromFile(filePath);
            }

            lock (Sync)
            {
                // Callers receive the cached dictionary instance itself.
                return _customCache ?? (_customCache = LoadCustomSnippetsFromFile(DefaultCustomFilePath));
            }
        }

        /// <summary>
        /// Writes chosen user custom snippets to disk.
        /// </summary>
        public static void SaveCustomSnippets(IEnumerable<KeyValuePair<string, string>> snippets, string? filePath = null)
        {
            var path = filePath ?? DefaultCustomFilePath;
            var directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // Keys are trimmed and deduplicated case-insensitively with the last value winning;
            // blank keys are dropped and null values become empty strings.
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var kvp in snippets)
            {
                if (string.IsNullOrWhiteSpace(kvp.Key))
                {
                    continue;
                }

                dict[kvp.Key.Trim()] = kvp.Value ?? string.Empty;
            }

            // Base64 keeps tabs and line breaks inside values from breaking the one-entry-per-line
            // format.
            var lines = dict.Select(kvp =>
                kvp.Key + "\t" + Convert.ToBase64String(Encoding.UTF8.GetBytes(kvp.Value)));

            File.WriteAllLines(path, lines, Encoding.UTF8);

            if (filePath == null)
            {
                lock (Sync)
                {
                    // The cache then holds exactly what was written, so no reload from disk is
                    // needed.
                    _customCache = dict;
                }
            }
        }

        private static Dictionary<string, string> LoadCustomSnippetsFromFile(string path)
        {
            var dict = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(path))
            {
                return dict;
            }

            foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // The line is split on every tab but only the first two fields are used; keys are
                // trimmed here as on save.
                var parts = line.Split('\t');
                if (parts.Length >= 2 && !string.IsNullOrWhiteSpace(parts[0]))
                {
                    try
                    {
                        // Invalid Base64 throws FormatException, which the catch swallows, so only
                        // that line is lost.
                        var decoded = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                        dict[parts[0].Trim()] = decoded;
                    }
                    catch
                    {
                        // Skip corrupted encoding values
                    }
                }
            }

            return dict;
        }

        /// <summary>
        /// Attempts to expand a snippet from typed text boundary left-of-caret prefix.
        /// </summary>
        public static bool TryExpand(string? textBeforeCaret, out int replaceLength, out string expansion)
        {
            replaceLength = 0;
            expansion = string.Empty;

            if (string.IsNullOrEmpty(textBeforeCaret))
            {
                return false;
            }

            // Walks left from the end over letters, digits and underscores to find the word before
            // the caret; e.g. "WHERE x = 1 ssf" gives start 12, len 3, token "ssf".
            int i = textBeforeCaret.Length;
            int start = i;

            while (start > 0 && IsSnippetChar(textBeforeCaret[start - 1]))
            {
                start--;
            }

            int len = i - start;
            // Text ending in a non-word character, such as a space, gives len 0, so expansion only
            // happens directly after a word.
            if (len == 0)
            {
                return false;
            }

            // Avoid expanding snippets when preceded by a dot or an @ sign
            if (start > 0)
            {
                char prev = textBeforeCaret[start - 1];
                // Keeps "t.ob" and "@up" from expanding; the word must start the text or follow
                // some other non-word character.
                if (prev == '.' || prev == '@')
                {
                    return false;
                }
            }

            string token = textBeforeCaret.Substring(start, len);
            if (!GetAllSnippets().TryGetValue(token, out string? value))
            {
                return false;
            }

            // replaceLength is how many characters before the caret the caller replaces with
            // expansion; on every false return these stay 0 and empty.
            replaceLength = len;
            expansion = value;
            return true;
        }

        private static bool IsSnippetChar(char c)
        {
            // char.IsLetterOrDigit accepts Unicode letters and digits, not only ASCII ones.
            return char.IsLetterOrDigit(c) || c == '_';
        }
    }
}
