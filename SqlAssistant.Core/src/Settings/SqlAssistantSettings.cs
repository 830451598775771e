using SqlAssistant.Core.Formatting;
using SqlAssistant.Core.Models;
using System;
using System.Collections.Generic;

namespace SqlAssistant.Core.Settings
{
    /// <summary>
    /// User preference configurations.
    /// </summary>
    public sealed class SqlAssistantSettings
    {
        /// <summary>
        /// Gets or sets whether IntelliSense dropdown popup completions are enabled.
        /// </summary>
        public bool EnableIntelliSense { get; set; } = true;

        /// <summary>
        /// Gets or sets whether the tool's own completions are given priority
        /// over SSMS IntelliSense.
        /// </summary>
        public bool PrioritizeToolIntelliSense { get; set; } = true;

        /// <summary>
        /// Gets or sets the IntelliSense popup theme name.
        /// </summary>
        public string IntelliSenseTheme { get; set; } = "Dark Modern";

        /// <summary>
        /// Gets or sets custom user-defined background hex color for the IntelliSense popup.
        /// Example: #222222.
        /// </summary>
        public string IntelliSenseBackgroundHex { get; set; } = string.Empty;

        /// <summary>
        /// Gets or sets font size for popup items. Default 12.
        /// </summary>
        public int IntelliSenseFontSize { get; set; } = 12;

        /// <summary>
        /// Gets or sets whether expandable user SQL shortcodes/snippets are active.
        /// </summary>
        public bool EnableSnippets { get; set; } = true;

        /// <summary>
        /// Gets or sets whether a quick info tooltip is shown for database objects.
        /// </summary>
        public bool EnableQuickInfoTooltip { get; set; } = true;

        /// <summary>
        /// Gets or sets whether code analysis is enabled.
        /// </summary>
        public bool EnableCodeAnalysis { get; set; } = true;

        /// <summary>
        /// Gets or sets whether destructive statements (UPDATE/DELETE without WHERE) launch modal confirmations.
        /// </summary>
        public bool EnableSafeUpdatesPrompt { get; set; } = true;

        /// <summary>
        /// Gets or sets whether last opened tabs are restored on startup.
        /// </summary>
        public bool RestoreLastTabsOnStartup { get; set; } = true;
        // Formatter options mapping
        public bool UppercaseKeywords { get; set; } = true;
        /// <summary>
        /// These three map onto SqlFormatOptions through ToFormatOptions.
        /// </summary>
        public bool IncludeSemicolons { get; set; } = true;
        /// <summary>
        /// Zero or negative values are replaced by 4 in ToFormatOptions, and SettingsStore.Load
        /// ignores them.
        /// </summary>
        public int IndentationSize { get; set; } = 4;

        /// <summary>
        /// Gets or sets whether a save indicator is shown on document tabs.
        /// </summary>
        public bool ShowTabSaveIndicator { get; set; } = false;

        // Server banner rules
        public bool FillServerBannerBackground { get; set; } = true;
        /// <summary>
        /// Stored on one line by SettingsStore, which turns line breaks into ";"; that works
        /// because ";" is also a rule separator here.
        /// </summary>
        public string ServerColorRulesText { get; set; } = string.Empty;

        /// <summary>
        /// Converts SQL Formatter preferences.
        /// </summary>
        public SqlFormatOptions ToFormatOptions()
        {
            // Only the keyword case, indentation and semicolon flags are carried across; the other
            // properties have no effect on formatting.
            return new SqlFormatOptions
            {
                KeywordCasing = UppercaseKeywords ? Microsoft.SqlServer.TransactSql.ScriptDom.KeywordCasing.Uppercase : Microsoft.SqlServer.TransactSql.ScriptDom.KeywordCasing.Lowercase,
                IndentationSize = IndentationSize > 0 ? IndentationSize : 4,
                IncludeSemicolons = IncludeSemicolons
            };
        }

        /// <summary>
        /// Parses server color rule matchers mappings.
        /// Syntax: "pattern=Hex Color Name | Label; pattern2=Hex Color Name2 | Label2"
        /// </summary>
        public IReadOnlyList<ServerColorRule> ParseServerColorRules()
        {
            var list = new List<ServerColorRule>();
            if (string.IsNullOrWhiteSpace(ServerColorRulesText))
            {
                return list;
            }

            // Rules may be split by ";" or by line breaks, and empty pieces are dropped.
            var rules = ServerColorRulesText.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in rules)
            {
                // Splits at the first "=" only, so the colour part may itself contain "="; a piece
                // with no "=" is skipped.
                var parts = raw.Split(new[] { '=' }, 2);
                if (parts.Length == 2)
                {
                    var pattern = parts[0].Trim();
                    // Splits at the first "|" only; "prod*=#C62828 | PROD" gives pattern "prod*",
                    // hex "#C62828" and label "PROD".
                    var rest = parts[1].Split(new[] { '|' }, 2);
                    var hex = rest[0].Trim();
                    // A missing or blank label falls back to "ENV", not to the "DEV" default of
                    // ServerColorRule.
                    var label = rest.Length > 1 ? rest[1].Trim() : "ENV";

                    // A rule with a blank pattern or blank colour is dropped without notice.
                    if (!string.IsNullOrWhiteSpace(pattern) && !string.IsNullOrWhiteSpace(hex))
                    {
                        list.Add(new ServerColorRule
                        {
                            Pattern = pattern,
                            HexColor = hex,
                            Label = string.IsNullOrWhiteSpace(label) ? "ENV" : label
                        });
                    }
                }
            }

            return list;
        }
    }
}
