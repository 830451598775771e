/*
 * Reformats T-SQL by parsing it with ScriptDom's T-SQL 160 parser into a syntax tree and
 * regenerating text from that tree with Sql160ScriptGenerator, using layout settings copied from
 * SqlFormatOptions. Input that fails to parse is returned unchanged with one message per parse
 * error, so the caller keeps the user's text. Blank input skips parsing and counts as success.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlAssistant.Core.Formatting
{
    public sealed class SqlFormatOptions
    {
        /// <summary>Keyword casing applied to generated SQL (default: UPPER keywords).</summary>
        public KeywordCasing KeywordCasing { get; set; } = KeywordCasing.Uppercase;

        /// <summary>Number of spaces per indentation level.</summary>
        public int IndentationSize { get; set; } = 4;

        /// <summary>Append a semicolon to each statement.</summary>
        public bool IncludeSemicolons { get; set; } = true;

        /// <summary>Align FROM/WHERE/JOIN/ON/ORDER BY bodies to a consistent indent column.</summary>
        public bool AlignClauseBodies { get; set; } = true;

        /// <summary>
        /// Each NewLineBefore flag is copied unchanged to the generator option with the same name.
        /// </summary>
        public bool NewLineBeforeFromClause { get; set; } = true;
        public bool NewLineBeforeWhereClause { get; set; } = true;
        public bool NewLineBeforeJoinClause { get; set; } = true;
        public bool NewLineBeforeOrderByClause { get; set; } = true;
        public bool NewLineBeforeGroupByClause { get; set; } = true;
    }

    public sealed class SqlFormatResult
    {
        public bool Success { get; set; }

        /// <summary>Formatted SQL when Success is true; otherwise the original input text unchanged.</summary>
        public string FormattedSql { get; set; } = string.Empty;

        /// <summary>
        /// Empty on success; on failure there is one "Line L, Col C: message" string per parse
        /// error.
        /// </summary>
        public IReadOnlyList<string> Errors { get; set; } = Array.Empty<string>();
    }

    public static class SqlFormatter
    {
        public static SqlFormatResult Format(string sql, SqlFormatOptions? options = null)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                // Null input comes back as an empty string with Success true.
                return new SqlFormatResult { Success = true, FormattedSql = sql ?? string.Empty };
            }

            options ??= new SqlFormatOptions();

            // With initialQuotedIdentifiers true, double-quoted text parses as an identifier, not
            // as a string literal.
            var parser = new TSql160Parser(initialQuotedIdentifiers: true);

            using var reader = new StringReader(sql);
            var fragment = parser.Parse(reader, out var parseErrors);

            // Any single parse error means no formatting is attempted and the original text is
            // returned.
            if (parseErrors != null && parseErrors.Count > 0)
            {
                var errors = new List<string>(parseErrors.Count);
                foreach (var e in parseErrors)
                {
                    errors.Add($"Line {e.Line}, Col {e.Column}: {e.Message}");
                }

                return new SqlFormatResult
                {
                    Success = false,
                    FormattedSql = sql,
                    Errors = errors
                };
            }

            var generatorOptions = new SqlScriptGeneratorOptions
            {
                KeywordCasing = options.KeywordCasing,
                IndentationSize = options.IndentationSize,
                IncludeSemicolons = options.IncludeSemicolons,
                AlignClauseBodies = options.AlignClauseBodies,
                NewLineBeforeFromClause = options.NewLineBeforeFromClause,
                NewLineBeforeWhereClause = options.NewLineBeforeWhereClause,
                NewLineBeforeJoinClause = options.NewLineBeforeJoinClause,
                NewLineBeforeOrderByClause = options.NewLineBeforeOrderByClause,
                NewLineBeforeGroupByClause = options.NewLineBeforeGroupByClause
            };

            var generator = new Sql160ScriptGenerator(generatorOptions);
            // The generator works from the parsed tree, so the output text is rebuilt from it
            // rather than edited in place; trailing whitespace is trimmed afterwards.
            generator.GenerateScript(fragment, out var formattedSql);

            return new SqlFormatResult
            {
                Success = true,
                FormattedSql = formattedSql.TrimEnd()
            };
        }
    }
}
