/*
 * Checks the SQL code analyzer by running scripts through it and cutting out the text each
 * reported issue points at. Issues come back in text order, each with a rule id, a severity and a
 * 1-based line. The last test covers the NOLOCK hint remover, which deletes whole hint lists or
 * only the NOLOCK entry.
 */
using System.Linq;
using SqlAssistant.Core.Analysis;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class CodeAnalyzerTests
    {
        /// <summary>
        /// Uses StartOffset and Length as a span into the original text, so a wrong offset makes
        /// Substring throw rather than pass quietly.
        /// </summary>
        private static string SpanText(string sql, SqlCodeIssue issue) => sql.Substring(issue.StartOffset, issue.Length);

        [Fact]
        public void Script_with_three_faults_gives_three_issues_covering_the_faulty_text()
        {
            const string sql = "SELECT * FROM dbo.Orders WITH (NOLOCK);\nDELETE FROM dbo.Orders;";
            var issues = SqlCodeAnalyzer.Analyze(sql);

            // The order follows the position in the text: the star at offset 7, then the hint,
            // then the DELETE on the second line, and not the rule number.
            Assert.Equal(new[] { "SA002", "SA003", "SA001" }, issues.Select(i => i.RuleId));
            Assert.Equal("*", SpanText(sql, issues[0]));
            Assert.Equal(IssueSeverity.Warning, issues[0].Severity);
            Assert.Equal("NOLOCK", SpanText(sql, issues[1]));
            // A missing WHERE is reported across the whole statement, including its semicolon.
            Assert.Equal("DELETE FROM dbo.Orders;", SpanText(sql, issues[2]));
            Assert.Equal(IssueSeverity.Error, issues[2].Severity);
            Assert.Equal(2, issues[2].Line);
        }

        [Fact]
        public void Update_without_where_and_alias_star_are_reported_but_filtered_statements_are_not()
        {
            const string sql = "UPDATE t SET a = 1;\nUPDATE t SET a = 1 WHERE id = 2;\nSELECT o.* FROM Orders o;";
            var issues = SqlCodeAnalyzer.Analyze(sql);

            // The UPDATE with a WHERE gives no issue, and an alias-qualified star is still
            // reported.
            Assert.Equal(new[] { "SA001", "SA002" }, issues.Select(i => i.RuleId));
            Assert.Equal("UPDATE t SET a = 1;", SpanText(sql, issues[0]));
            Assert.Equal("o.*", SpanText(sql, issues[1]));
            Assert.Equal(3, issues[1].Line);
        }

        [Fact]
        public void Clean_or_blank_text_has_no_issues()
        {
            // COUNT(*) must not count as a SELECT *, and whitespace-only input gives an empty
            // list.
            Assert.Empty(SqlCodeAnalyzer.Analyze("SELECT COUNT(*) FROM dbo.Orders WHERE Id = 1;"));
            Assert.Empty(SqlCodeAnalyzer.Analyze("   "));
        }

        [Fact]
        public void RemoveNoLockHints_drops_whole_hint_lists_or_only_the_nolock_entry()
        {
            // A WITH (NOLOCK) list and a bare (NOLOCK) list both go, together with the space
            // before them.
            Assert.Equal("SELECT * FROM a JOIN b ON a.Id = b.Id",
                SqlCodeAnalyzer.RemoveNoLockHints("SELECT * FROM a WITH (NOLOCK) JOIN b (NOLOCK) ON a.Id = b.Id"));
            // When other hints share the list, only NOLOCK and its comma are removed, and the word
            // inside a line comment is left alone.
            Assert.Equal("SELECT * FROM a WITH (INDEX(ix_a)) -- NOLOCK stays in comments",
                SqlCodeAnalyzer.RemoveNoLockHints("SELECT * FROM a WITH (NOLOCK, INDEX(ix_a)) -- NOLOCK stays in comments"));
            Assert.Equal("SELECT * FROM a WITH (READPAST)",
                SqlCodeAnalyzer.RemoveNoLockHints("SELECT * FROM a WITH (READPAST, NOLOCK)"));
        }
    }
}
