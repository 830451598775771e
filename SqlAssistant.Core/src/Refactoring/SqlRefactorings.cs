/*
 * Text-level T-SQL refactorings built on the ScriptDom token stream. EncapsulateAsStoredProcedure
 * wraps a body in an indented CREATE OR ALTER PROCEDURE template. GetSymbolAtOffset and
 * RenameSymbolAtOffset both tokenize the whole text with Tokenize and locate the identifier,
 * quoted identifier or variable under the caret with FindTokenAtOffset. Renaming then collects the
 * text ranges of matching tokens and rewrites them from the end of the text backwards. Nothing is
 * cached; every call re-tokenizes.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SqlAssistant.Core.Refactoring
{
    /// <summary>
    /// Clean SQL refactor algorithms utilizing ScriptDom.
    /// </summary>
    public static class SqlRefactorings
    {
        /// <summary>
        /// Wraps active selection block inside a CREATE OR ALTER PROCEDURE template.
        /// </summary>
        public static string EncapsulateAsStoredProcedure(string bodySql, string procedureName, string schemaName = "dbo")
        {
            if (string.IsNullOrWhiteSpace(bodySql))
            {
                throw new ArgumentException("Body SQL cannot be empty.", nameof(bodySql));
            }

            if (string.IsNullOrWhiteSpace(procedureName))
            {
                throw new ArgumentException("Procedure name cannot be empty.", nameof(procedureName));
            }

            var sb = new StringBuilder();
            // Brackets are trimmed only at the ends of each name and then added back, so "[sales]"
            // and "sales" both become "[sales]"; schemaName must not be null because Trim is
            // called on it.
            sb.AppendLine("CREATE OR ALTER PROCEDURE [" + schemaName.Trim('[', ']') + "].[" + procedureName.Trim('[', ']') + "]");
            sb.AppendLine("AS");
            sb.AppendLine("BEGIN");
            sb.AppendLine("    SET NOCOUNT ON;");
            sb.AppendLine();

            // "\r\n" is normalized to "\n" before splitting, and AppendLine writes
            // Environment.NewLine, so the output uses one line-ending style. Lines that are blank
            // after trimming trailing whitespace are written empty rather than as four spaces.
            var lines = bodySql.Replace("\r\n", "\n").Split('\n');
            foreach (var line in lines)
            {
                var trimmed = line.TrimEnd();
                sb.AppendLine(string.IsNullOrEmpty(trimmed) ? string.Empty : "    " + trimmed);
            }

            sb.AppendLine("END;");
            return sb.ToString();
        }

        /// <summary>
        /// Gets the identifier or parameter variable token at current caret index.
        /// </summary>
        public static string? GetSymbolAtOffset(string? sql, int caretOffset)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return null;
            }

            var tokens = Tokenize(sql);
            var token = FindTokenAtOffset(tokens, caretOffset);
            return token?.Text;
        }

        /// <summary>
        /// Replaces all occurrences of an identifier or @parameter symbol under the caret.
        /// </summary>
        public static string RenameSymbolAtOffset(string? sql, int caretOffset, string? newName)
        {
            if (string.IsNullOrWhiteSpace(sql) || string.IsNullOrWhiteSpace(newName))
            {
                // Blank text or a blank new name returns the input unchanged, which is null when
                // sql is null.
                return sql!;
            }

            var tokens = Tokenize(sql);
            var targetToken = FindTokenAtOffset(tokens, caretOffset);
            if (targetToken == null)
            {
                return sql!;
            }

            // Check if target is a variable (prefix with @)
            bool isVariable = targetToken.TokenType == TSqlTokenType.Variable;
            int targetIndex = tokens.IndexOf(targetToken);
            // Whether the caret token follows a dot decides below whether occurrences after a dot
            // are renamed too.
            bool targetAfterDot = targetIndex > 0 && tokens[targetIndex - 1].TokenType == TSqlTokenType.Dot;
            string originalSymbol = targetToken.Text;
            // A variable keeps its '@': renaming "@id" to "orderId" gives "@orderId", while
            // "@orderId" as newName is only trimmed.
            string replacementText = isVariable && !newName.StartsWith("@", StringComparison.Ordinal)
                ? "@" + newName.Trim()
                : newName.Trim();

            var occurrencesToReplace = new List<(int Offset, int Length)>();
            for (int i = 0; i < tokens.Count; i++)
            {
                var t = tokens[i];
                // Matching needs the same token type and case-insensitively equal text, so an
                // Identifier "Name" and a QuotedIdentifier "[Name]" are never renamed together.
                if (t.TokenType == targetToken.TokenType && string.Equals(t.Text, originalSymbol, StringComparison.OrdinalIgnoreCase))
                {
                    if (!isVariable && !targetAfterDot)
                    {
                        // Skip preceding dots to preserve aliases
                        if (i > 0 && tokens[i - 1].TokenType == TSqlTokenType.Dot)
                        {
                            // Leaves names after a dot as they are, such as the column in "t.Name"
                            // when renaming a table "Name". With the caret on a name after a dot,
                            // such as that column, every occurrence is renamed.
                            continue;
                        }
                    }

                    // Tokens come in text order, so the offsets are collected in ascending order.
                    occurrencesToReplace.Add((t.Offset, t.Text.Length));
                }
            }

            if (occurrencesToReplace.Count == 0)
            {
                return sql!;
            }

            // Editing from the last occurrence to the first keeps the earlier offsets valid when
            // lengths change: renaming "a" to "abc" at offsets 0 and 10 edits 10 first, then 0.
            var result = new StringBuilder(sql);
            // Apply backwards to preserve offsets
            for (int i = occurrencesToReplace.Count - 1; i >= 0; i--)
            {
                var (offset, length) = occurrencesToReplace[i];
                result.Remove(offset, length);
                result.Insert(offset, replacementText);
            }

            return result.ToString();
        }

        private static IList<TSqlParserToken> Tokenize(string sql)
        {
            var parser = new TSql160Parser(true);
            using (var reader = new StringReader(sql))
            {
                // Lexing errors are discarded. The stream also holds whitespace tokens, so the dot
                // check in RenameSymbolAtOffset only sees a dot directly before the name.
                return parser.GetTokenStream(reader, out _);
            }
        }

        private static TSqlParserToken? FindTokenAtOffset(IList<TSqlParserToken> tokens, int offset)
        {
            foreach (var t in tokens)
            {
                if (t.TokenType == TSqlTokenType.Identifier ||
                    t.TokenType == TSqlTokenType.QuotedIdentifier ||
                    t.TokenType == TSqlTokenType.Variable)
                {
                    int s = t.Offset;
                    int e = s + t.Text.Length;
                    // The end bound is inclusive, so a caret just after a token still selects it;
                    // e.g. "abc" at offset 5 covers carets 5 to 8. When two tokens touch, the
                    // earlier one in the list wins.
                    if (offset >= s && offset <= e)
                    {
                        return t;
                    }
                }
            }

            return null;
        }
    }
}
