/*
 * Static code analysis over T-SQL parsed with ScriptDom's T-SQL 160 parser. Three rules report
 * from whatever part of the text parses: SA001 (error) an UPDATE or DELETE with no WHERE clause,
 * SA002 (warning) a star in a select list, SA003 (warning) a NOLOCK table hint. Each issue carries
 * the character span of the offending text so the editor can underline it. RemoveNoLockHints is
 * the quick fix for SA003; the fix for SA002 is SqlCompletionEngine.ExpandWildcard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.SqlServer.TransactSql.ScriptDom;

namespace SqlAssistant.Core.Analysis
{
    public enum IssueSeverity
    {
        Error,
        Warning
    }

    /// <summary>One finding; StartOffset and Length are characters of the analysed text.</summary>
    public sealed class SqlCodeIssue
    {
        public string RuleId { get; set; } = string.Empty;
        public IssueSeverity Severity { get; set; }
        public string Message { get; set; } = string.Empty;
        /// <summary>1-based line of the issue's start.</summary>
        public int Line { get; set; }
        public int StartOffset { get; set; }
        public int Length { get; set; }
    }

    public static class SqlCodeAnalyzer
    {
        public static IReadOnlyList<SqlCodeIssue> Analyze(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return Array.Empty<SqlCodeIssue>();
            }

            var visitor = new RuleVisitor();
            Parse(sql).Accept(visitor);
            return visitor.Issues.OrderBy(i => i.StartOffset).ToList();
        }

        /// <summary>
        /// Removes every NOLOCK table hint. A hint list that holds only NOLOCK goes whole, with its
        /// WITH and the whitespace before it; in a longer list only NOLOCK and one comma go.
        /// </summary>
        public static string RemoveNoLockHints(string sql)
        {
            if (string.IsNullOrWhiteSpace(sql))
            {
                return sql;
            }

            var fragment = Parse(sql);
            var tokens = fragment.ScriptTokenStream;
            var visitor = new RuleVisitor();
            fragment.Accept(visitor);

            var removals = new List<(int Start, int End)>();
            foreach (var (hint, hintCount) in visitor.NoLockHints)
            {
                int first = hint.FirstTokenIndex;
                int last = hint.LastTokenIndex;
                if (hintCount == 1)
                {
                    // Widen to the enclosing parentheses, then to a WITH before them, then to the
                    // whitespace before that.
                    first = PreviousSignificant(tokens, first);
                    last = NextSignificant(tokens, last);
                    int with = PreviousSignificant(tokens, first);
                    if (with >= 0 && tokens[with].TokenType == TSqlTokenType.With)
                    {
                        first = with;
                    }
                    while (first > 0 && tokens[first - 1].TokenType == TSqlTokenType.WhiteSpace)
                    {
                        first--;
                    }
                }
                else
                {
                    int next = NextSignificant(tokens, last);
                    if (next >= 0 && tokens[next].TokenType == TSqlTokenType.Comma)
                    {
                        // "NOLOCK, " goes up to the next hint.
                        last = next;
                        while (last + 1 < tokens.Count && tokens[last + 1].TokenType == TSqlTokenType.WhiteSpace)
                        {
                            last++;
                        }
                    }
                    else
                    {
                        // The last hint in the list: ", NOLOCK" goes back to the previous hint.
                        first = PreviousSignificant(tokens, first);
                        while (first > 0 && tokens[first - 1].TokenType == TSqlTokenType.WhiteSpace)
                        {
                            first--;
                        }
                    }
                }

                removals.Add((tokens[first].Offset, tokens[last].Offset + tokens[last].Text.Length));
            }

            var result = sql;
            foreach (var (start, end) in removals.OrderByDescending(r => r.Start))
            {
                result = result.Remove(start, end - start);
            }

            return result;
        }

        private static TSqlFragment Parse(string sql)
        {
            var parser = new TSql160Parser(true);
            using var reader = new StringReader(sql);
            // Parse errors are ignored: whatever parses is analysed.
            return parser.Parse(reader, out _);
        }

        private static int PreviousSignificant(IList<TSqlParserToken> tokens, int index)
        {
            for (int i = index - 1; i >= 0; i--)
            {
                if (!IsTrivia(tokens[i])) return i;
            }
            return -1;
        }

        private static int NextSignificant(IList<TSqlParserToken> tokens, int index)
        {
            for (int i = index + 1; i < tokens.Count; i++)
            {
                if (!IsTrivia(tokens[i])) return i;
            }
            return -1;
        }

        private static bool IsTrivia(TSqlParserToken token) =>
            token.TokenType == TSqlTokenType.WhiteSpace ||
            token.TokenType == TSqlTokenType.SingleLineComment ||
            token.TokenType == TSqlTokenType.MultilineComment;

        private sealed class RuleVisitor : TSqlFragmentVisitor
        {
            public List<SqlCodeIssue> Issues { get; } = new List<SqlCodeIssue>();

            /// <summary>Each NOLOCK hint with the number of hints in its list.</summary>
            public List<(TableHint Hint, int HintCount)> NoLockHints { get; } = new List<(TableHint, int)>();

            public override void ExplicitVisit(UpdateStatement node)
            {
                if (node.UpdateSpecification?.WhereClause == null)
                {
                    Add("SA001", IssueSeverity.Error, "UPDATE statement has no WHERE clause; every row is changed.", node);
                }
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(DeleteStatement node)
            {
                if (node.DeleteSpecification?.WhereClause == null)
                {
                    Add("SA001", IssueSeverity.Error, "DELETE statement has no WHERE clause; every row is removed.", node);
                }
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(SelectStarExpression node)
            {
                Add("SA002", IssueSeverity.Warning, "Avoid SELECT *; list the columns explicitly.", node);
                base.ExplicitVisit(node);
            }

            public override void ExplicitVisit(NamedTableReference node)
            {
                foreach (var hint in node.TableHints.Where(h => h.HintKind == TableHintKind.NoLock))
                {
                    Add("SA003", IssueSeverity.Warning, "NOLOCK hint reads uncommitted data; remove it unless dirty reads are intended.", hint);
                    NoLockHints.Add((hint, node.TableHints.Count));
                }
                base.ExplicitVisit(node);
            }

            private void Add(string ruleId, IssueSeverity severity, string message, TSqlFragment fragment)
            {
                Issues.Add(new SqlCodeIssue
                {
                    RuleId = ruleId,
                    Severity = severity,
                    Message = message,
                    Line = fragment.StartLine,
                    StartOffset = fragment.StartOffset,
                    Length = fragment.FragmentLength
                });
            }
        }
    }
}
