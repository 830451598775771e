/*
 * Uses the ScriptDom T-SQL parser to find the statement around a caret and to flag UPDATE and
 * DELETE statements that have no WHERE clause. GetStatementAtOffset clamps the caret, parses the
 * whole text and returns the first statement whose span, widened over one directly following
 * semicolon, contains the caret. It falls back to GetLineAtOffset in three cases: line mode is
 * requested, parsing yields no script, or no statement contains the caret. FindUnsafeModifications
 * parses the text and lets a private visitor append violations to a list that is then returned. No
 * state is kept between calls; each call builds its own parser.
 */
using Microsoft.SqlServer.TransactSql.ScriptDom;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SqlAssistant.Core.Parsing
{
    /// <summary>
    /// Represents a parsed SQL statement boundary span.
    /// </summary>
    public sealed class StatementSpan
    {
        /// <summary>
        /// StartOffset is a zero-based character index into the text that was passed in, Length
        /// counts characters, and Text is the substring at that range.
        /// </summary>
        public int StartOffset { get; set; }
        public int Length { get; set; }
        public string Text { get; set; } = string.Empty;
    }

    /// <summary>
    /// Represents a destructive update condition violation warning.
    /// </summary>
    public sealed class SafeUpdateViolation
    {
        /// <summary>
        /// Set to "UPDATE" or "DELETE" by the visitor at the end of this file.
        /// </summary>
        public string StatementType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Provides robust statement locations and safe updates checks using T-SQL parsing.
    /// </summary>
    public static class SqlStatementLocator
    {
        /// <summary>
        /// Locates boundaries around the statement containing the caret. Falls back to line text
        /// when disabled or parsing fails.
        /// </summary>
        public static StatementSpan? GetStatementAtOffset(string? sql, int caretOffset, bool currentLineOnly = false)
        {
            if (string.IsNullOrEmpty(sql))
            {
                return null;
            }

            // Clamps the caret into 0..sql.Length inclusive, so a caret after the last character
            // still counts; e.g. caretOffset 50 on a 40-character text becomes 40, and -3 becomes
            // 0.
            int offset = Math.Max(0, Math.Min(caretOffset, sql.Length));
            if (currentLineOnly)
            {
                return GetLineAtOffset(sql, offset);
            }

            // Parse errors are thrown away through the discard, so text with syntax errors does
            // not by itself force the line fallback; only a null or non-TSqlScript result skips
            // the statement search.
            var parser = new TSql160Parser(true);
            TSqlScript? script;
            using (var reader = new StringReader(sql))
            {
                script = parser.Parse(reader, out _) as TSqlScript;
            }

            if (script != null)
            {
                foreach (var batch in script.Batches)
                {
                    foreach (var statement in batch.Statements)
                    {
                        // StartOffset and FragmentLength are character positions in the same
                        // string, so end is the exclusive end index.
                        var start = statement.StartOffset;
                        var end = start + statement.FragmentLength;

                        // Map trailing statement directly included semicolons
                        if (end < sql.Length && sql[end] == ';')
                        {
                            // Only a semicolon directly after the fragment is absorbed; whitespace
                            // before it stops the extension. Example: if "SELECT 1" ends at index
                            // 8 and sql[8] is ';', end becomes 9.
                            end++;
                        }

                        // Both bounds are inclusive, so a caret just after a statement or its
                        // semicolon still selects it; where two statements touch, the earlier one
                        // wins because the loop returns on the first match.
                        if (offset >= start && offset <= end)
                        {
                            return new StatementSpan
                            {
                                StartOffset = start,
                                Length = end - start,
                                Text = sql.Substring(start, end - start)
                            };
                        }
                    }
                }
            }

            // Fallback lines scan
            return GetLineAtOffset(sql, offset);
        }

        /// <summary>
        /// Scans SQL text for unsafe UPDATE/DELETE statements containing no WHERE clause.
        /// </summary>
        public static IReadOnlyList<SafeUpdateViolation> FindUnsafeModifications(string? sql)
        {
            // Blank input and a failed parse give an empty list, not null, so callers can always
            // read Count.
            var violations = new List<SafeUpdateViolation>();
            if (string.IsNullOrWhiteSpace(sql))
            {
                return violations;
            }

            var parser = new TSql160Parser(true);
            TSqlScript? script;
            using (var reader = new StringReader(sql))
            {
                script = parser.Parse(reader, out _) as TSqlScript;
            }

            if (script == null)
            {
                return violations;
            }

            // The visitor appends into this same list, so the results are complete once Accept
            // returns.
            var visitor = new UnsafeModificationVisitor(violations);
            script.Accept(visitor);

            return violations;
        }

        /// <summary>
        /// Expects offset within 0..sql.Length, as GetStatementAtOffset guarantees by clamping.
        /// Both scans stop at '\n' or '\r', so "\r\n" endings are excluded; e.g. in "a\nbc\nd" with
        /// offset 3, lineStart moves to 2 and lineEnd to 4, giving "bc".
        /// </summary>
        public static StatementSpan GetLineAtOffset(string sql, int offset)
        {
            int lineStart = offset;
            while (lineStart > 0 && sql[lineStart - 1] != '\n' && sql[lineStart - 1] != '\r')
            {
                lineStart--;
            }

            int lineEnd = offset;
            while (lineEnd < sql.Length && sql[lineEnd] != '\n' && sql[lineEnd] != '\r')
            {
                lineEnd++;
            }

            return new StatementSpan
            {
                StartOffset = lineStart,
                Length = lineEnd - lineStart,
                Text = sql.Substring(lineStart, lineEnd - lineStart)
            };
        }

        /// <summary>
        /// Each UPDATE or DELETE node yields at most one violation, and calling the base
        /// ExplicitVisit keeps the traversal going into the node's children.
        /// </summary>
        private sealed class UnsafeModificationVisitor : TSqlFragmentVisitor
        {
            private readonly List<SafeUpdateViolation> _violations;
            public UnsafeModificationVisitor(List<SafeUpdateViolation> violations)
            {
                _violations = violations;
            }

            public override void ExplicitVisit(UpdateStatement node)
            {
                var spec = node.UpdateSpecification;
                // The null-conditional treats a missing specification the same as a missing WHERE
                // clause.
                if (spec?.WhereClause == null)
                {
                    _violations.Add(new SafeUpdateViolation
                    {
                        StatementType = "UPDATE",
                        Message = "UPDATE statement has no WHERE clause (Safe Updates Mode)."
                    });
                }

                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(DeleteStatement node)
            {
                var spec = node.DeleteSpecification;
                if (spec?.WhereClause == null)
                {
                    _violations.Add(new SafeUpdateViolation
                    {
                        StatementType = "DELETE",
                        Message = "DELETE statement has no WHERE clause (Safe Updates Mode)."
                    });
                }

                base.ExplicitVisit(node);
            }
        }
    }
}
