/*
 * Checks that settings survive a save and load through the settings file, and that values which do
 * not parse keep their defaults. It also checks how server colour rules are parsed from text and
 * matched against server names. The first test compares every property by reflection, so a new
 * property is covered without changing the test.
 */
using System.IO;
using System.Linq;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Settings;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void Every_setting_survives_save_and_load()
        {
            var path = Path.Combine(TestSetup.NewTempDir(), "settings.cfg");
            var saved = new SqlAssistantSettings
            {
                EnableIntelliSense = false,
                PrioritizeToolIntelliSense = false,
                IntelliSenseTheme = "Light Clean",
                IntelliSenseBackgroundHex = "#222222",
                IntelliSenseFontSize = 14,
                EnableSnippets = false,
                EnableQuickInfoTooltip = false,
                EnableCodeAnalysis = false,
                EnableSafeUpdatesPrompt = false,
                RestoreLastTabsOnStartup = false,
                UppercaseKeywords = false,
                IncludeSemicolons = false,
                IndentationSize = 2,
                ShowTabSaveIndicator = true,
                FillServerBannerBackground = false,
                ServerColorRulesText = "prod*=#C62828|PROD\nlocal*=#2E7D32|LOCAL"
            };

            SettingsStore.Save(saved, path);
            var loaded = SettingsStore.Load(path);

            // ServerColorRulesText is left out because its line breaks are saved and loaded back
            // as semicolons, as the next assertion shows.
            foreach (var property in typeof(SqlAssistantSettings).GetProperties().Where(p => p.Name != nameof(SqlAssistantSettings.ServerColorRulesText)))
            {
                Assert.Equal(property.GetValue(saved), property.GetValue(loaded));
            }
            Assert.Equal("prod*=#C62828|PROD;local*=#2E7D32|LOCAL", loaded.ServerColorRulesText);
        }

        [Fact]
        public void Values_that_do_not_parse_leave_their_defaults()
        {
            var path = Path.Combine(TestSetup.NewTempDir(), "settings.cfg");
            // A bad number, a bad boolean, a zero indent, an empty key and a line without "=" are
            // all skipped, not treated as errors.
            File.WriteAllLines(path, new[] { "IntelliSenseFontSize=big", "RestoreLastTabsOnStartup=maybe", "IndentationSize=0", "=orphan", "EnableSnippets" });

            var loaded = SettingsStore.Load(path);

            Assert.Equal(12, loaded.IntelliSenseFontSize);
            Assert.True(loaded.RestoreLastTabsOnStartup);
            // Zero is refused for IndentationSize, so the default of 4 stays.
            Assert.Equal(4, loaded.IndentationSize);
            Assert.True(loaded.EnableSnippets);
        }

        [Fact]
        public void Colour_rules_parse_and_the_first_match_wins()
        {
            // Rules are split on semicolons and line breaks, and parts are trimmed. An entry
            // without a label gets ENV. The entry with an empty pattern and "broken" are dropped.
            var settings = new SqlAssistantSettings { ServerColorRulesText = "*PROD*=#C62828 | PRODUCTION; dev-??=#2E7D32;=#000000|X\nbroken; *=#1565C0|ANY" };
            var rules = settings.ParseServerColorRules();

            Assert.Equal(new[] { "PRODUCTION", "ENV", "ANY" }, rules.Select(r => r.Label));
            Assert.Equal("#C62828", rules[0].HexColor);
            Assert.Equal("PRODUCTION", ServerColorRule.MatchFirst("sql-prod-01", rules)?.Label);
            // Matching ignores case and surrounding spaces, and ? stands for exactly one
            // character.
            Assert.Equal("ENV", ServerColorRule.MatchFirst(" DEV-01 ", rules)?.Label);
            // "dev-001" has one character too many for dev-??, so it falls through to the
            // catch-all.
            Assert.Equal("ANY", ServerColorRule.MatchFirst("dev-001", rules)?.Label);
            Assert.Null(ServerColorRule.MatchFirst("", rules));
            // Without the catch-all rule nothing matches, and the result is null.
            Assert.Null(ServerColorRule.MatchFirst("dev-001", rules.Take(2)));
        }
    }
}
