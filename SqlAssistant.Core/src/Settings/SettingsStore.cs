/*
 * Reads and writes SqlAssistantSettings as one key=value line per property in a UTF-8 text file,
 * by default under the local application data folder. Current loads the default file on first
 * access and caches the result under a lock. Save to the default path replaces that cached
 * instance, while Load, and Save with an explicit path, leave the cache alone. Load starts from
 * the property defaults and overwrites only keys it recognizes with values it can parse, so
 * missing, unknown or malformed lines keep their defaults.
 */
using System;
using System.IO;
using System.Text;

namespace SqlAssistant.Core.Settings
{
    /// <summary>
    /// Thread-safe persisted configuration accessor using key=value format file in %LOCALAPPDATA%\SqlAssistant\settings.cfg.
    /// </summary>
    public static class SettingsStore
    {
        /// <summary>
        /// Sync guards only reads and writes of _cached; the file reads and writes in Load and Save
        /// run outside the lock.
        /// </summary>
        private static readonly object Sync = new();
        private static SqlAssistantSettings? _cached;

        /// <summary>
        /// Gets user setting defaults location.
        /// </summary>
        public static string DefaultFilePath
        {
            get
            {
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "SqlAssistant",
                    "settings.cfg");
            }
        }

        /// <summary>
        /// Gets cached user profile settings configurations.
        /// </summary>
        public static SqlAssistantSettings Current
        {
            get
            {
                lock (Sync)
                {
                    // The first caller loads the file while holding the lock, so concurrent first
                    // callers share one instance. Later edits to the file are not seen until Save
                    // replaces the cache. Callers get that shared object, so changing its
                    // properties changes what Current returns.
                    return _cached ?? (_cached = Load());
                }
            }
        }

        /// <summary>
        /// Loads settings from configuration disk. Default values applied if missing.
        /// </summary>
        public static SqlAssistantSettings Load(string? filePath = null)
        {
            // A null path means the default file; this method never reads or sets the cache.
            var path = filePath ?? DefaultFilePath;
            var cfg = new SqlAssistantSettings();

            if (!File.Exists(path))
            {
                return cfg;
            }

            // I/O exceptions from reading are not caught here and reach the caller.
            var lines = File.ReadAllLines(path, Encoding.UTF8);
            foreach (var line in lines)
            {
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                var eqIndex = line.IndexOf('=');
                // An index of -1 skips lines without '=', and 0 skips lines with an empty key.
                // Only the first '=' splits the line, so a value may itself contain '='.
                if (eqIndex <= 0)
                {
                    continue;
                }

                var key = line.Substring(0, eqIndex).Trim();
                var val = line.Substring(eqIndex + 1).Trim();

                // Keys match exactly and case-sensitively after trimming; unknown keys are
                // ignored.
                switch (key)
                {
                    case "EnableIntelliSense":
                        // bool.TryParse accepts "True" and "False" in any case, which reads back
                        // the text that Save writes through interpolation.
                        if (bool.TryParse(val, out bool eis)) cfg.EnableIntelliSense = eis;
                        break;
                    case "PrioritizeToolIntelliSense":
                        if (bool.TryParse(val, out bool pti)) cfg.PrioritizeToolIntelliSense = pti;
                        break;
                    case "IntelliSenseTheme":
                        cfg.IntelliSenseTheme = val;
                        break;
                    case "IntelliSenseBackgroundHex":
                        cfg.IntelliSenseBackgroundHex = val;
                        break;
                    case "IntelliSenseFontSize":
                        // Any integer is taken here, including zero or negatives, unlike
                        // IndentationSize below.
                        if (int.TryParse(val, out int ifs)) cfg.IntelliSenseFontSize = ifs;
                        break;
                    case "EnableSnippets":
                        if (bool.TryParse(val, out bool es)) cfg.EnableSnippets = es;
                        break;
                    case "EnableQuickInfoTooltip":
                        if (bool.TryParse(val, out bool eqi)) cfg.EnableQuickInfoTooltip = eqi;
                        break;
                    case "EnableCodeAnalysis":
                        if (bool.TryParse(val, out bool eca)) cfg.EnableCodeAnalysis = eca;
                        break;
                    case "EnableSafeUpdatesPrompt":
                        if (bool.TryParse(val, out bool esu)) cfg.EnableSafeUpdatesPrompt = esu;
                        break;
                    case "RestoreLastTabsOnStartup":
                        if (bool.TryParse(val, out bool rlt)) cfg.RestoreLastTabsOnStartup = rlt;
                        break;
                    case "ShowTabSaveIndicator":
                        if (bool.TryParse(val, out bool stsi)) cfg.ShowTabSaveIndicator = stsi;
                        break;
                    case "UppercaseKeywords":
                        if (bool.TryParse(val, out bool up)) cfg.UppercaseKeywords = up;
                        break;
                    case "IncludeSemicolons":
                        if (bool.TryParse(val, out bool si)) cfg.IncludeSemicolons = si;
                        break;
                    case "IndentationSize":
                        // Zero, negative or non-numeric values keep the default; e.g.
                        // "IndentationSize=0" leaves 4.
                        if (int.TryParse(val, out int isz) && isz > 0) cfg.IndentationSize = isz;
                        break;
                    case "FillServerBannerBackground":
                        if (bool.TryParse(val, out bool fsbb)) cfg.FillServerBannerBackground = fsbb;
                        break;
                    case "ServerColorRulesText":
                        // Stored as written; Save turned line breaks into ';', which
                        // ParseServerColorRules also treats as a rule separator.
                        cfg.ServerColorRulesText = val;
                        break;
                }
            }

            return cfg;
        }

        /// <summary>
        /// Saves settings synchronously.
        /// </summary>
        public static void Save(SqlAssistantSettings settings, string? filePath = null)
        {
            if (settings == null)
            {
                throw new ArgumentNullException(nameof(settings));
            }

            var path = filePath ?? DefaultFilePath;
            // A path with no directory part, such as a bare file name, skips directory creation.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }

            var sb = new StringBuilder();
            sb.AppendLine($"EnableIntelliSense={settings.EnableIntelliSense}");
            sb.AppendLine($"PrioritizeToolIntelliSense={settings.PrioritizeToolIntelliSense}");
            sb.AppendLine($"IntelliSenseTheme={settings.IntelliSenseTheme}");
            sb.AppendLine($"IntelliSenseBackgroundHex={settings.IntelliSenseBackgroundHex}");
            sb.AppendLine($"IntelliSenseFontSize={settings.IntelliSenseFontSize}");
            sb.AppendLine($"EnableSnippets={settings.EnableSnippets}");
            sb.AppendLine($"EnableQuickInfoTooltip={settings.EnableQuickInfoTooltip}");
            sb.AppendLine($"EnableCodeAnalysis={settings.EnableCodeAnalysis}");
            sb.AppendLine($"EnableSafeUpdatesPrompt={settings.EnableSafeUpdatesPrompt}");
            sb.AppendLine($"RestoreLastTabsOnStartup={settings.RestoreLastTabsOnStartup}");
            sb.AppendLine($"ShowTabSaveIndicator={settings.ShowTabSaveIndicator}");
            sb.AppendLine($"UppercaseKeywords={settings.UppercaseKeywords}");
            sb.AppendLine($"IncludeSemicolons={settings.IncludeSemicolons}");
            sb.AppendLine($"IndentationSize={settings.IndentationSize}");
            sb.AppendLine($"FillServerBannerBackground={settings.FillServerBannerBackground}");
            // Line breaks become ';' so the rules stay on one line; "\r\n" becomes ";;", and
            // ParseServerColorRules drops the empty entry between them.
            sb.AppendLine($"ServerColorRulesText={(settings.ServerColorRulesText ?? string.Empty).Replace("\r", ";").Replace("\n", ";")}");

            // The whole file is rewritten on each save. Keys are written in a fixed order, though
            // Load does not rely on that order.
            File.WriteAllText(path, sb.ToString(), Encoding.UTF8);

            // Only a save to the default path replaces the cache, and the cache then holds the
            // caller's object itself.
            if (filePath == null)
            {
                lock (Sync)
                {
                    _cached = settings;
                }
            }
        }
    }
}
