/*
 * Checks the text tools: the formatter, the statement locator, the unsafe-change finder,
 * refactorings, and built-in and custom snippets. Offsets are character positions in the given
 * string, and each test traces one caret case. The custom snippet test writes to the snippet file
 * under the temporary profile, and it restores the old set afterwards because the snippet store
 * keeps a static cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SqlAssistant.Core.Formatting;
using SqlAssistant.Core.Parsing;
using SqlAssistant.Core.Refactoring;
using SqlAssistant.Core.Settings;
using SqlAssistant.Core.Snippets;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class TextToolTests
    {
        [Fact]
        public void Format_uses_the_settings_keyword_case_and_indent()
        {
            // ToFormatOptions carries keyword case and indent size from the settings to the
            // formatter.
            var options = new SqlAssistantSettings { UppercaseKeywords = false, IndentationSize = 2 }.ToFormatOptions();
            var result = SqlFormatter.Format("IF 1 = 1 BEGIN SELECT a FROM t END", options);

            Assert.True(result.Success);
            // BEGIN/END is indented under IF, and its body one step further. A semicolon is added,
            // and FROM is padded to line up. Line endings are made uniform before comparing.
            Assert.Equal("if 1 = 1\n  begin\n    select a\n    from   t;\n  end", result.FormattedSql.Replace("\r\n", "\n"));
        }

        [Fact]
        public void Format_returns_unparsable_text_unchanged_with_its_errors()
        {
            // Text that does not parse comes back unchanged, with Success false and one error that
            // gives its position.
            var result = SqlFormatter.Format("SELECT FROM WHERE");

            Assert.False(result.Success);
            Assert.Equal("SELECT FROM WHERE", result.FormattedSql);
            Assert.StartsWith("Line 1, Col ", Assert.Single(result.Errors));
        }

        [Fact]
        public void Statement_at_caret_is_found_among_several_with_the_line_as_fallback()
        {
            const string sql = "SELECT 1;\nUPDATE t SET a = 2 WHERE id = 3;\nSELECT 4";
            // Offset 15 falls inside the UPDATE, which starts at 10 after "SELECT 1;\n".
            Assert.Equal("UPDATE t SET a = 2 WHERE id = 3;", SqlStatementLocator.GetStatementAtOffset(sql, 15)?.Text);
            Assert.Equal("SELECT 4", SqlStatementLocator.GetStatementAtOffset(sql, sql.Length)?.Text);
            // currentLineOnly limits the search to the caret's line.
            Assert.Equal("SELECT 1;", SqlStatementLocator.GetStatementAtOffset(sql, 3, currentLineOnly: true)?.Text);

            // For text that is not SQL, the caret's line is the fallback. Offset 15 is on the
            // second line, which starts at 13 after "no sql here" and CRLF.
            var span = SqlStatementLocator.GetStatementAtOffset("no sql here\r\nnor here", 15);
            Assert.Equal(("nor here", 13), (span?.Text, span?.StartOffset));
        }

        [Fact]
        public void Unsafe_modifications_are_updates_and_deletes_without_where()
        {
            var violations = SqlStatementLocator.FindUnsafeModifications(
                "UPDATE t SET a = 1; UPDATE t SET a = 1 WHERE id = 1; DELETE FROM t WHERE id = 1; DELETE t;");

            // Only the statements without WHERE are returned, and the short "DELETE t" form
            // counts.
            Assert.Equal(new[] { "UPDATE", "DELETE" }, violations.Select(v => v.StatementType));
            Assert.Empty(SqlStatementLocator.FindUnsafeModifications("SELECT 1"));
        }

        [Fact]
        public void Encapsulate_wraps_and_indents_the_body_in_a_bracketed_procedure()
        {
            var nl = Environment.NewLine;
            // Trailing spaces are cut and blank lines kept, and the body is indented four spaces.
            // Names that already have brackets are not bracketed again.
            Assert.Equal($"CREATE OR ALTER PROCEDURE [sales].[usp_Top]{nl}AS{nl}BEGIN{nl}    SET NOCOUNT ON;{nl}{nl}    SELECT 1{nl}{nl}    SELECT 2{nl}END;{nl}",
                SqlRefactorings.EncapsulateAsStoredProcedure("SELECT 1   \r\n\r\nSELECT 2", "[usp_Top]", "[sales]"));
            // A body that is only whitespace is refused with ArgumentException.
            Assert.Throws<ArgumentException>(() => SqlRefactorings.EncapsulateAsStoredProcedure(" ", "usp_X"));
        }

        [Fact]
        public void Rename_changes_every_use_of_a_variable_or_name_but_not_names_after_a_dot_unless_the_caret_is_on_one()
        {
            // Offset 10 is inside @Total. Every case variant is renamed, and the @ is added to the
            // new name.
            Assert.Equal("DECLARE @Sum int; SET @Sum = @Sum + 1;",
                SqlRefactorings.RenameSymbolAtOffset("DECLARE @Total int; SET @Total = @total + 1;", 10, "Sum"));
            const string sql = "SELECT o.Id FROM Orders o JOIN Other x ON x.o = o.Id";
            Assert.Equal("o", SqlRefactorings.GetSymbolAtOffset(sql, 7));
            // Offset 7 is on the alias o, so every o is renamed except the one after "x.", which
            // names a column.
            Assert.Equal("SELECT ord.Id FROM Orders ord JOIN Other x ON x.o = ord.Id", SqlRefactorings.RenameSymbolAtOffset(sql, 7, "ord"));
            // Offset 10 is on Total after "o.", so here the names after the dots are renamed.
            Assert.Equal("SELECT o.Amount FROM Orders o WHERE o.Amount > 0", SqlRefactorings.RenameSymbolAtOffset("SELECT o.Total FROM Orders o WHERE o.Total > 0", 10, "Amount"));
        }

        [Fact]
        public void Snippets_expand_built_ins_but_not_after_a_dot_or_at_sign()
        {
            // The trigger ignores case. The length 3 is the number of characters before the caret
            // to replace.
            Assert.True(SqlSnippetProvider.TryExpand("x = SSF", out var length, out var expansion));
            Assert.Equal((3, "SELECT * FROM "), (length, expansion));
            Assert.False(SqlSnippetProvider.TryExpand("t.ssf", out _, out _));
            Assert.False(SqlSnippetProvider.TryExpand("@ssf", out _, out _));
            Assert.False(SqlSnippetProvider.TryExpand("nosuch", out _, out _));
        }

        [Fact]
        public void Custom_snippets_are_saved_read_back_and_override_built_ins()
        {
            var custom = new Dictionary<string, string> { ["ssf"] = "SELECT TOP (5) *\tFROM ", ["hdr"] = "-- header\r\n" };
            // The current custom set is saved so the finally block can put it back for the other
            // tests.
            var before = SqlSnippetProvider.GetCustomSnippets(SqlSnippetProvider.DefaultCustomFilePath);
            try
            {
                SqlSnippetProvider.SaveCustomSnippets(custom);
                // Tabs and CRLF inside snippet text survive the save and load.
                Assert.Equal(custom, SqlSnippetProvider.GetCustomSnippets(SqlSnippetProvider.DefaultCustomFilePath));
                Assert.True(SqlSnippetProvider.TryExpand("ssf", out _, out var expansion));
                Assert.Equal("SELECT TOP (5) *\tFROM ", expansion);
                // Built-ins that are not overridden stay available next to the custom ones.
                Assert.Equal("INSERT INTO ", SqlSnippetProvider.GetAllSnippets()["ii"]);
            }
            finally
            {
                SqlSnippetProvider.SaveCustomSnippets(before);
            }
        }
    }
}
