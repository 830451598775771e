/*
 * Checks the helpers that turn result grid values into SQL or CSV text: IN lists, WHERE ... IN
 * clauses, INSERT statements and a UTF-8 CSV with a byte order mark. Values arrive as strings or
 * null. Numeric-looking strings are written bare, and other strings are written as N'' literals
 * with their quotes doubled.
 */
using System.Collections.Generic;
using System.Text;
using SqlAssistant.Core.Export;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class GridExportTests
    {
        private static readonly IReadOnlyList<string> Columns = new[] { "Id", "Name" };

        [Fact]
        public void In_clause_skips_nulls_drops_repeats_and_breaks_lines()
        {
            var values = new object?[] { "1", null, "2", "1", "O'Brien", "-3.5e2" };
            // Nulls are skipped, and with the second argument true the repeated "1" is dropped.
            // Scientific notation counts as numeric. With false and 2, repeats stay and each line
            // holds two values, with later lines indented four spaces.
            Assert.Equal("IN (1, 2, N'O''Brien', -3.5e2)", GridExportHelper.FormatAsInClause(values, true, 10));
            Assert.Equal("IN (1, 2,\n    1, N'O''Brien',\n    -3.5e2)".Replace("\n", System.Environment.NewLine),
                GridExportHelper.FormatAsInClause(values, false, 2));
            // If only nulls remain, the result is an empty string and not "IN ()".
            Assert.Equal(string.Empty, GridExportHelper.FormatAsInClause(new object?[] { null }, true, 10));
        }

        [Fact]
        public void Where_in_clause_brackets_the_column_name()
        {
            // A closing bracket in the name is doubled. The comma in "1,000" makes it non-numeric,
            // so it is quoted.
            Assert.Equal("WHERE [Odd]]Name] IN (N'1,000')", GridExportHelper.FormatAsWhereInClause("Odd]Name", new object?[] { "1,000" }));
            // A blank column name falls back to [Column].
            Assert.Equal("WHERE [Column] IN (7)", GridExportHelper.FormatAsWhereInClause(" ", new object?[] { "7" }));
            Assert.Equal(string.Empty, GridExportHelper.FormatAsWhereInClause("Id", new object?[0]));
        }

        [Fact]
        public void Insert_statements_write_one_row_a_line_and_pad_short_rows()
        {
            // The second row is short, so its missing Name is written as NULL. Null cells are also
            // written as NULL.
            var rows = new List<IReadOnlyList<object?>> { new object?[] { "1", "x" }, new object?[] { "2" }, new object?[] { null, "it's" } };
            var expected = "INSERT INTO [TargetTable] ([Id], [Name]) VALUES (1, N'x');\n" +
                           "INSERT INTO [TargetTable] ([Id], [Name]) VALUES (2, NULL);\n" +
                           "INSERT INTO [TargetTable] ([Id], [Name]) VALUES (NULL, N'it''s');\n";
            Assert.Equal(expected.Replace("\n", System.Environment.NewLine), GridExportHelper.FormatAsInsertStatements("TargetTable", Columns, rows));
            Assert.Equal(string.Empty, GridExportHelper.FormatAsInsertStatements("TargetTable", Columns, new List<IReadOnlyList<object?>>()));
        }

        [Fact]
        public void Csv_has_a_bom_crlf_lines_and_quotes_only_where_needed()
        {
            // Nulls become empty fields. Fields with a comma, quote or newline are quoted, with
            // quotes doubled and the newline kept inside the quotes.
            var rows = new List<IReadOnlyList<object?>> { new object?[] { "1", "a,b" }, new object?[] { null, "say \"hi\"\nthere" } };
            var bytes = GridExportHelper.ExportToCsvUtf8Bom(Columns, rows);

            // These three bytes are the UTF-8 byte order mark, and the text is decoded after them.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bytes[..3]);
            Assert.Equal("Id,Name\r\n1,\"a,b\"\r\n,\"say \"\"hi\"\"\nthere\"\r\n", Encoding.UTF8.GetString(bytes, 3, bytes.Length - 3));
        }
    }
}
