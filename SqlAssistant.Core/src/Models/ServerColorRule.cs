using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlAssistant.Core.Models
{
    /// <summary>
    /// Represents user color overlay matcher rules.
    /// </summary>
    public sealed class ServerColorRule
    {
        /// <summary>
        /// Defaults describe a rule that matches every server with a green "DEV" banner.
        /// </summary>
        public string Pattern { get; set; } = "*";
        public string HexColor { get; set; } = "#388E3C";
        public string Label { get; set; } = "DEV";

        /// <summary>
        /// Evaluates if server name matches the case-insensitive glob/wildcard pattern.
        /// </summary>
        public bool IsMatch(string? serverName)
        {
            if (string.IsNullOrWhiteSpace(serverName) || string.IsNullOrWhiteSpace(Pattern))
            {
                return false;
            }

            // Escape string and convert wildcard glob pattern into an anchored regex matcher
            var regexPattern = "^" + Regex.Escape(Pattern.Trim()).Replace("\\*", ".*").Replace("\\?", ".") + "$";
            // The regex is rebuilt on every call; server names are trimmed and compared
            // case-insensitively.
            return Regex.IsMatch(serverName.Trim(), regexPattern, RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Returns the first color matching rule from list, or null if none match.
        /// </summary>
        public static ServerColorRule? MatchFirst(string? serverName, IEnumerable<ServerColorRule> rules)
        {
            // Order matters: the first matching rule wins, so specific patterns must come before
            // broad ones such as "*".
            foreach (var rule in rules)
            {
                if (rule.IsMatch(serverName))
                {
                    return rule;
                }
            }

            return null;
        }
    }
}
