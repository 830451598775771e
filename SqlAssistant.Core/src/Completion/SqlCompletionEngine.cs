/*
 * Answers editor requests over SQL text and a catalog of DatabaseObjectInfo: completion lists,
 * expanding SELECT * into columns, finding the object under the caret, and turning a bare EXEC
 * line into a call template. GetCompletions and ExpandWildcard share one pipeline:
 * ExtractCurrentStatementBounds isolates the statement around the caret, ExtractTableReferences
 * pulls FROM/JOIN/UPDATE/INTO targets out of it, and ResolveTables matches them to catalog
 * entries. GetCompletions then reads the text before the caret with anchored regexes and returns
 * at the first context that matches, so the order of those checks decides what is offered. All
 * members are static, and the only shared state is the set of compiled regexes, which are
 * read-only. FindObjectAtOffset and TryExpandExecAtLine work on their own and need only the
 * catalog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SqlAssistant.Core.Models;

namespace SqlAssistant.Core.Completion
{
    public static class SqlCompletionEngine
    {
        /// <summary>
        /// Offered in the keyword fallback whenever a prefix is typed or the statement has resolved
        /// tables. Entries such as "TOP (100)" and "ISNULL(" are inserted exactly as written, so
        /// the parenthesis arrives with the keyword.
        /// </summary>
        private static readonly string[] CommonKeywords = new[]
        {
            "SELECT", "FROM", "WHERE", "INNER JOIN", "LEFT JOIN", "RIGHT JOIN", "ON",
            "GROUP BY", "ORDER BY", "HAVING", "DISTINCT", "TOP (100)", "INSERT INTO",
            "VALUES", "UPDATE", "SET", "DELETE FROM", "DECLARE", "BEGIN", "END",
            "IF", "ELSE", "CASE", "WHEN", "THEN", "COUNT(*)", "ISNULL(", "COALESCE(",
            "CAST(", "CONVERT("
        };

        /// <summary>
        /// Captures a keyword, then an optional schema and dot, then the table, then an optional
        /// alias with optional AS. Bracketed and plain forms share group names, so callers read
        /// "schema" and "table" either way. The negative lookahead stops clause words from becoming
        /// aliases. For example, "FROM dbo.Orders o WHERE" gives schema dbo, table Orders and alias
        /// o, while "FROM Orders WHERE" and "FROM Orders WITH (NOLOCK)" give no alias.
        /// </summary>
        private static readonly Regex TableRefRegex = new Regex(
            @"\b(?:FROM|JOIN|UPDATE|INTO)\s+(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[A-Za-z_][\w]*))\s*\.\s*)?" +
            @"(?:\[(?<table>[^\]]+)\]|(?<table>[A-Za-z_][\w]*))" +
            @"(?:\s+(?:AS\s+)?(?!(?:ON|WHERE|WITH|INNER|LEFT|RIGHT|FULL|CROSS|OUTER|JOIN|GROUP|ORDER|HAVING|SET|VALUES|UNION|EXCEPT|INTERSECT|SELECT)\b)(?<alias>[A-Za-z_][\w]*))?",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// A star matches only directly after SELECT, an optional DISTINCT and an optional TOP (n),
        /// optionally preceded by "alias.". For example, "SELECT TOP (10) o.*" gives alias o, and
        /// "SELECT a, *" does not match.
        /// </summary>
        private static readonly Regex WildcardRegex = new Regex(
            @"(?<prefix>\bSELECT\s+(?:DISTINCT\s+)?(?:TOP\s*\(\s*\d+\s*\)\s*)?)(?:(?<alias>[A-Za-z_][\w]*)\s*\.\s*)?(?<star>\*)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);
        /// <summary>
        /// Anchored at both ends, so the line must hold only indentation, EXEC or EXECUTE, and one
        /// optionally schema-qualified name, with trailing whitespace allowed. Any argument after
        /// the name makes the match fail. The "indent" group keeps the leading whitespace for
        /// re-indenting the template.
        /// </summary>
        private static readonly Regex ExecLineRegex = new Regex(
            @"^(?<indent>\s*)(?:EXEC|EXECUTE)\s+(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[A-Za-z_][\w]*))\s*\.\s*)?(?:\[(?<proc>[^\]]+)\]|(?<proc>[A-Za-z_][\w]*))\s*$",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Takes the first character and every uppercase letter or letter after an underscore,
        /// uppercased. For example, "OrderLines" and "order_lines" both give "OL", and digits are
        /// skipped. If the alias is already used (ignoring case), it tries suffixes from 2 upward.
        /// If "OL" and "OL2" are taken, the result is "OL3".
        /// </summary>
        public static string GenerateAlias(string objectName, IEnumerable<string> usedAliases = null)
        {
            // A null or blank name returns "T" at once.
            if (string.IsNullOrWhiteSpace(objectName)) return "T";

            // A null list counts as empty. The set ignores case, so a used "ol" blocks "OL".
            var taken = new HashSet<string>(usedAliases ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            // Abbreviate: take first letter of each word split by uppercase or underscores
            var sb = new StringBuilder();
            for (int i = 0; i < objectName.Length; i++)
            {
                char c = objectName[i];
                // A position starts a word if it is the first character, is uppercase, or follows
                // an underscore.
                if (i == 0 || char.IsUpper(c) || (i > 0 && objectName[i-1] == '_'))
                {
                    // Only letters are kept at word starts, so "_1abc" contributes nothing for the
                    // "1". A name with no qualifying letters falls back to "T" below.
                    if (char.IsLetter(c)) sb.Append(char.ToUpperInvariant(c));
                }
            }
            string baseAlias = sb.Length > 0 ? sb.ToString() : "T";

            if (!taken.Contains(baseAlias)) return baseAlias;

            // If taken, append a numeric suffix
            int suffix = 2;
            while (taken.Contains($"{baseAlias}{suffix}")) suffix++;
            return $"{baseAlias}{suffix}";
        }

        /// <summary>
        /// Returns one entry per regex match, in text order, with duplicates kept. Blank input
        /// gives an empty list.
        /// </summary>
        public static IReadOnlyList<TableReferenceInfo> ExtractTableReferences(string sql)
        {
            var refs = new List<TableReferenceInfo>();
            if (string.IsNullOrWhiteSpace(sql)) return refs;

            foreach (Match m in TableRefRegex.Matches(sql))
            {
                string table = m.Groups["table"].Value;
                if (string.IsNullOrWhiteSpace(table)) continue;

                // A missing schema becomes "dbo". ResolveTables tries that schema first and then
                // falls back to any schema with the same name.
                string schema = m.Groups["schema"].Success && !string.IsNullOrWhiteSpace(m.Groups["schema"].Value)
                    ? m.Groups["schema"].Value
                    : "dbo";
                string? alias = m.Groups["alias"].Success && !string.IsNullOrWhiteSpace(m.Groups["alias"].Value)
                    ? m.Groups["alias"].Value
                    : null;

                refs.Add(new TableReferenceInfo { SchemaName = schema, TableName = table, Alias = alias });
            }
            return refs;
        }

        /// <summary>
        /// Backward context-aware completions:
        ///  - after FROM / JOIN / INTO / UPDATE: offer table names qualified with schema
        ///  - after an alias followed by dot: columns of that alias's table
        ///  - bare identifier: columns of tables already present in the FROM clause
        /// Falls back to keyword/snippet suggestions otherwise.
        /// </summary>
        public static IReadOnlyList<CompletionItem> GetCompletions(string fullSql, int caretOffset, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            var items = new List<CompletionItem>();
            if (fullSql == null) fullSql = string.Empty;
            // Clamping keeps Substring in range: a negative caret becomes 0, and a caret past the
            // end becomes the text length.
            caretOffset = Math.Max(0, Math.Min(caretOffset, fullSql.Length));

            // Everything strictly before the caret defines completion context
            string before = fullSql.Substring(0, caretOffset);

            // References come from the whole statement, including text after the caret. This lets
            // columns of a table named in a later FROM be offered while the SELECT list is being
            // typed.
            var tableRefs = ExtractTableReferences(ExtractCurrentStatementText(fullSql, caretOffset));
            var resolvedTables = ResolveTables(tableRefs, catalog);

            // Alias dot completion:  alias.<col...>  or  dbo.<table...>
            var dotMatch = Regex.Match(before, @"(?:\[(?<q>[^\]]+)\]|(?<q>[A-Za-z_][\w]*))\s*\.\s*(?:\[(?<prefix>[A-Za-z0-9_]*)|(?<prefix>[A-Za-z0-9_]*))$");
            if (dotMatch.Success)
            {
                string qualifier = dotMatch.Groups["q"].Value;
                string prefix = dotMatch.Groups["prefix"].Value;

                // Is qualifier an alias in FROM clause?
                var aliasRef = resolvedTables.FirstOrDefault(r =>
                    string.Equals(r.Ref.Alias, qualifier, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.Ref.TableName, qualifier, StringComparison.OrdinalIgnoreCase));

                // When nothing matches, FirstOrDefault on the tuple list yields a default tuple
                // whose Object is null.
                if (aliasRef.Object != null)
                {
                    // No qualifier is added because the user has already typed one, so only
                    // "[Col]" is inserted.
                    AddColumnItems(items, aliasRef.Object, null, prefix);
                    return items;
                }

                // Is qualifier a schema name?
                bool isFromContext = Regex.IsMatch(before.Substring(0, dotMatch.Index), @"\b(?:FROM|JOIN|INTO|UPDATE)\s*$", RegexOptions.IgnoreCase);
                var usedAliases = tableRefs.Where(r => !string.IsNullOrWhiteSpace(r.Alias)).Select(r => r.Alias!).ToList();

                // Every object kind in the schema is listed, including procedures. Only the
                // bracketed object name is inserted because the schema is already typed. For
                // example, Orders in FROM context inserts "[Orders] O".
                foreach (var o in catalog.Where(o => string.Equals(o.SchemaName, qualifier, StringComparison.OrdinalIgnoreCase) && StartsWith(o.ObjectName, prefix)))
                {
                    string? alias = isFromContext && (o.ObjectType == DbObjectType.Table || o.ObjectType == DbObjectType.View) 
                        ? GenerateAlias(o.ObjectName, usedAliases) 
                        : null;

                    items.Add(new CompletionItem
                    {
                        Label = alias != null ? $"{o.ObjectName} ({alias})" : o.ObjectName,
                        InsertText = alias != null ? $"[{o.ObjectName}] {alias}" : $"[{o.ObjectName}]",
                        Kind = ToKind(o.ObjectType),
                        Detail = alias != null ? $"{o.SchemaName}.{o.ObjectName} ({o.ObjectType}, alias: {alias})" : $"{o.SchemaName}.{o.ObjectName} ({o.ObjectType})"
                    });
                }
                // Returns even when the list is empty, so a dotted position never falls through to
                // snippets or keywords.
                return items;
            }

            // Bare identifier or partial object name
            var wordMatch = Regex.Match(before, @"(?:\[(?<prefix>[A-Za-z0-9_]*)|(?<prefix>[A-Za-z_][\w]*))$");
            string wordPrefix = wordMatch.Success ? wordMatch.Groups["prefix"].Value : string.Empty;
            int prePrefixEnd = wordMatch.Success ? wordMatch.Index : before.Length;
            // Trimming lets the keyword tests, anchored with $, ignore the spaces between a
            // keyword and the word being typed.
            string preContext = before.Substring(0, prePrefixEnd).TrimEnd();

            // Suggest join columns after ON
            if (Regex.IsMatch(preContext, @"\bON$", RegexOptions.IgnoreCase))
            {
                AddJoinSuggestions(items, resolvedTables, wordPrefix);
                foreach (var (refTable, obj) in resolvedTables)
                {
                    string qualifier = refTable.Alias ?? refTable.TableName;
                    AddColumnItems(items, obj, qualifier, wordPrefix);
                }
                return items;
            }

            // Suggest columns after ON ... = (right side)
            if (Regex.IsMatch(preContext, @"\bON\b[^;]*=\s*$", RegexOptions.IgnoreCase))
            {
                foreach (var (refTable, obj) in resolvedTables)
                {
                    string qualifier = refTable.Alias ?? refTable.TableName;
                    AddColumnItems(items, obj, qualifier, wordPrefix);
                }
                return items;
            }

            // After a table keyword, schema names come first, then tables and views. The prefix
            // may match either "Orders" or "dbo.Orders".
            if (Regex.IsMatch(preContext, @"\b(?:FROM|JOIN|INTO|UPDATE)$", RegexOptions.IgnoreCase))
            {
                // Aliases already used in the statement are passed to GenerateAlias so a suggested
                // alias does not repeat one. Each item computes its alias independently.
                var usedAliases = tableRefs.Where(r => !string.IsNullOrWhiteSpace(r.Alias)).Select(r => r.Alias!).ToList();

                // Table context — offer schemas (e.g. dbo.) and tables
                AddSchemaItems(items, catalog, wordPrefix);
                foreach (var o in catalog.Where(o => (o.ObjectType == DbObjectType.Table || o.ObjectType == DbObjectType.View) && (StartsWith(o.ObjectName, wordPrefix) || StartsWith($"{o.SchemaName}.{o.ObjectName}", wordPrefix))))
                {
                    var alias = GenerateAlias(o.ObjectName, usedAliases);
                    items.Add(new CompletionItem
                    {
                        Label = $"{o.SchemaName}.{o.ObjectName} ({alias})",
                        InsertText = $"[{o.SchemaName}].[{o.ObjectName}] {alias}",
                        Kind = ToKind(o.ObjectType),
                        Detail = $"{o.ObjectType} (alias: {alias}, {o.Columns.Count} cols)"
                    });
                }
                return items;
            }

            // EXEC / EXECUTE context — offer procedures only.
            if (Regex.IsMatch(preContext, @"\b(?:EXEC|EXECUTE)$", RegexOptions.IgnoreCase))
            {
                AddSchemaItems(items, catalog, wordPrefix);
                foreach (var o in catalog.Where(o =>
                    o.ObjectType == DbObjectType.StoredProcedure &&
                    (StartsWith(o.ObjectName, wordPrefix) || StartsWith($"{o.SchemaName}.{o.ObjectName}", wordPrefix))))
                {
                    items.Add(new CompletionItem
                    {
                        Label = $"{o.SchemaName}.{o.ObjectName}",
                        InsertText = $"[{o.SchemaName}].[{o.ObjectName}]",
                        Kind = CompletionKind.Procedure,
                        Detail = $"Stored Procedure ({o.Parameters.Count} params)"
                    });
                }
                return items;
            }

            // Snippets — expand common patterns into full blocks.
            foreach (var s in SqlAssistant.Core.Snippets.SqlSnippetProvider.Snippets)
            {
                if (StartsWith(s.Key, wordPrefix))
                {
                    items.Add(new CompletionItem
                    {
                        Label = s.Key,
                        InsertText = s.Value,
                        Kind = CompletionKind.Snippet,
                        Detail = "Snippet → " + s.Value.Replace("\r\n", " ")
                    });
                }
            }

            // Column suggestions from tables referenced in the current statement
            bool multiQualify = resolvedTables.Count > 1;
            foreach (var (refTable, obj) in resolvedTables)
            {
                string? qualifier = null;
                if (multiQualify)
                {
                    qualifier = refTable.Alias ?? refTable.TableName;
                }
                AddColumnItems(items, obj, qualifier, wordPrefix);
            }

            // Table suggestions from catalog with schema qualification
            if (!string.IsNullOrEmpty(wordPrefix))
            {
                AddSchemaItems(items, catalog, wordPrefix);
                foreach (var o in catalog.Where(o => (o.ObjectType == DbObjectType.Table || o.ObjectType == DbObjectType.View) && (StartsWith(o.ObjectName, wordPrefix) || StartsWith($"{o.SchemaName}.{o.ObjectName}", wordPrefix))))
                {
                    items.Add(new CompletionItem
                    {
                        Label = $"{o.SchemaName}.{o.ObjectName}",
                        InsertText = $"[{o.SchemaName}].[{o.ObjectName}]",
                        Kind = ToKind(o.ObjectType),
                        Detail = $"{o.ObjectType} ({o.Columns.Count} cols)"
                    });
                }
            }

            // Keywords always available
            foreach (var kw in (string.IsNullOrEmpty(wordPrefix) && resolvedTables.Count == 0
                     ? new[] { "SELECT", "INSERT INTO", "UPDATE", "DELETE FROM", "DECLARE", "BEGIN", "IF" }
                     : CommonKeywords))
            {
                if (StartsWith(kw, wordPrefix))
                {
                    items.Add(new CompletionItem { Label = kw, InsertText = kw, Kind = CompletionKind.Keyword, Detail = "T-SQL Keyword" });
                }
            }

            // Items build up in order (snippets, columns, schemas and tables, keywords) with no
            // sorting or duplicate removal.
            return items;
        }

        /// <summary>
        /// Expand a bare <c>SELECT *</c> (or <c>SELECT alias.*</c>) into explicit column list
        /// using the catalog. Returns null when expansion isn't applicable,
        /// so caller can fall back gracefully.
        /// <para>For multi-table queries every column is emitted but table-qualified
        /// (and aliased) to avoid ambiguity.</para>
        /// </summary>
        public static string? ExpandWildcard(string sql, int caretOffset, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            // Null means "no expansion" in every failure case below, so the caller can keep the
            // text unchanged.
            if (string.IsNullOrWhiteSpace(sql) || catalog.Count == 0) return null;

            // Scope to the statement that contains caret.
            var (stmtStart, statementText) = ExtractCurrentStatementBounds(sql, caretOffset);
            var tableRefs = ExtractTableReferences(statementText);
            var resolvedTables = ResolveTables(tableRefs, catalog);
            if (resolvedTables.Count == 0) return null;

            var wildcardMatches = WildcardRegex.Matches(statementText);
            if (wildcardMatches.Count == 0) return null;

            // Pick the wildcard nearest to caret (usually the one user just typed/hit).
            int caretInStmt = Math.Max(0, Math.Min(caretOffset - stmtStart, statementText.Length));
            Match target = wildcardMatches[0];
            int bestDist = int.MaxValue;
            foreach (Match m in wildcardMatches)
            {
                var starGroup = m.Groups["star"];
                // The distance is 0 when the caret lies anywhere from the start of SELECT to the
                // end of the star. Otherwise it is the nearer gap to either edge of the star. For
                // example, a caret 3 characters past the star gives 3. Because the comparison is
                // strictly less-than, ties keep the earlier wildcard.
                int d = caretInStmt >= m.Index && caretInStmt <= starGroup.Index + starGroup.Length
                    ? 0
                    : Math.Min(Math.Abs(caretInStmt - starGroup.Index), Math.Abs(caretInStmt - (starGroup.Index + starGroup.Length)));
                if (d < bestDist) { bestDist = d; target = m; }
            }

            // When the alias group did not match, its Value is an empty string, which the blank
            // checks below treat as "no filter".
            string? aliasFilter = target.Groups["alias"].Value;
            // With a filter, only tables whose alias or table name equals the typed qualifier are
            // expanded. For example, "o.*" expands just the table aliased o.
            var scope = string.IsNullOrWhiteSpace(aliasFilter)
                ? resolvedTables
                : resolvedTables.Where(r => string.Equals(r.Ref.Alias, aliasFilter, StringComparison.OrdinalIgnoreCase)
                                         || string.Equals(r.Ref.TableName, aliasFilter, StringComparison.OrdinalIgnoreCase)).ToList();
            if (scope.Count == 0) return null;

            // The typed qualifier is kept: "SELECT o.*" becomes "o.[Id], o.[Total]", while "SELECT
            // *" over one table becomes "[Id], [Total]".
            bool multiQualify = scope.Count > 1 || !string.IsNullOrWhiteSpace(aliasFilter);
            var columns = new List<string>();
            foreach (var (refTable, obj) in scope)
            {
                // With a filter, the typed qualifier is reused as written. Without one, each
                // table's alias (or its name when it has no alias) qualifies its columns.
                string qualifier = string.IsNullOrWhiteSpace(aliasFilter)
                    ? (refTable.Alias ?? refTable.TableName)
                    : aliasFilter!;
                foreach (var c in obj.Columns)
                {
                    columns.Add(multiQualify ? $"{qualifier}.[{c.Name}]" : $"[{c.Name}]");
                }
            }
            // Returns null when the resolved tables have no columns.
            if (columns.Count == 0) return null;

            var star = target.Groups["star"];
            // Replacement starts at the alias when there is one, so "o.*" is replaced whole while
            // SELECT, DISTINCT and TOP stay. For example, "SELECT * FROM T" with columns A and B
            // becomes "SELECT [A], [B] FROM T". The full text is returned, not only the statement.
            int start = stmtStart + (target.Groups["alias"].Success ? target.Groups["alias"].Index : star.Index);
            int end = stmtStart + star.Index + star.Length;
            return sql.Substring(0, start) + string.Join(", ", columns) + sql.Substring(end);
        }

        /// <summary>
        /// Resolve the database object whose name the caret is currently sitting on
        /// (for F12 / Ctrl+. navigation). Supports plain identifiers, <c>[quoted]</c> names,
        /// and <c>schema.object</c> / <c>[schema].[object]</c> forms. Returns null when
        /// the caret isn't on a known object.
        /// </summary>
        public static (DatabaseObjectInfo Object, int Start, int Length) FindObjectAtOffset(
            string sql,
            int offset,
            IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            // Failure is signalled by a tuple whose Object is null and whose start and length are
            // zero.
            if (string.IsNullOrEmpty(sql) || catalog == null || catalog.Count == 0)
                return (null!, 0, 0);

            offset = Math.Max(0, Math.Min(offset, sql.Length));

            int pos = offset;
            // A caret at the end of the text looks at the last character instead.
            if (pos == sql.Length && pos > 0) pos = pos - 1;
            // A caret just past a token, for example on the space after "Orders", steps back one
            // character so it still resolves the word it follows.
            if (!IsObjectTokenChar(sql[pos]) && pos > 0 && IsObjectTokenChar(sql[pos - 1]))
                pos = pos - 1;
            if (!IsObjectTokenChar(sql[pos]))
                return (null!, 0, 0);

            // The token expands in both directions over letters, digits, underscores, dots and
            // brackets, so "[dbo].[Orders]" is read as one token.
            int start = pos;
            while (start > 0 && IsObjectTokenChar(sql[start - 1])) start--;

            int end = pos;
            while (end < sql.Length && IsObjectTokenChar(sql[end])) end++;

            string token = sql.Substring(start, end - start);

            // Only the last two dot-separated parts are used, with brackets and spaces trimmed.
            // For example, "db.dbo.Orders" gives schema dbo and name Orders.
            var parts = token.Split('.');
            string? schema = null;
            string name;
            if (parts.Length >= 2)
            {
                schema = parts[parts.Length - 2].Trim('[', ']', ' ');
                name = parts[parts.Length - 1].Trim('[', ']', ' ');
            }
            else
            {
                name = parts[0].Trim('[', ']', ' ');
            }

            if (string.IsNullOrWhiteSpace(name)) return (null!, 0, 0);

            DatabaseObjectInfo? match = null;
            // A written schema must match exactly, ignoring case. Without one, dbo is preferred,
            // then the first object of that name in any schema.
            if (!string.IsNullOrWhiteSpace(schema))
            {
                match = catalog.FirstOrDefault(o =>
                    string.Equals(o.SchemaName, schema, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.ObjectName, name, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                match = catalog.FirstOrDefault(o =>
                    string.Equals(o.SchemaName, "dbo", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.ObjectName, name, StringComparison.OrdinalIgnoreCase))
                    ?? catalog.FirstOrDefault(o => string.Equals(o.ObjectName, name, StringComparison.OrdinalIgnoreCase));
            }

            if (match == null) return (null!, 0, 0);
            // Start and length cover the whole token, including the schema and brackets, so the
            // caller can highlight or replace the full reference.
            return (match, start, end - start);
        }

        /// <summary>
        /// Detect bare <c>EXEC dbo.usp_Foo</c> (or with optional schema/brackets) at end of
        /// the line up to caret and return a full EXEC template (with parameter defaults)
        /// suitable for inline replacement. Returns null when not applicable.
        /// </summary>
        public static string? TryExpandExecAtLine(string lineBeforeCaret, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            if (string.IsNullOrWhiteSpace(lineBeforeCaret) || catalog == null || catalog.Count == 0)
                return null;

            var match = ExecLineRegex.Match(lineBeforeCaret);
            if (!match.Success) return null;

            // When no schema is written, the schema is empty and the lookup below prefers dbo,
            // then any schema. Only stored procedures are considered.
            string schema = match.Groups["schema"].Success ? match.Groups["schema"].Value : string.Empty;
            string procName = match.Groups["proc"].Value;
            if (string.IsNullOrWhiteSpace(procName)) return null;

            DatabaseObjectInfo? proc = string.IsNullOrWhiteSpace(schema)
                ? catalog.FirstOrDefault(o =>
                    o.ObjectType == DbObjectType.StoredProcedure &&
                    string.Equals(o.SchemaName, "dbo", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.ObjectName, procName, StringComparison.OrdinalIgnoreCase))
                  ?? catalog.FirstOrDefault(o =>
                    o.ObjectType == DbObjectType.StoredProcedure &&
                    string.Equals(o.ObjectName, procName, StringComparison.OrdinalIgnoreCase))
                : catalog.FirstOrDefault(o =>
                    o.ObjectType == DbObjectType.StoredProcedure &&
                    string.Equals(o.SchemaName, schema, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.ObjectName, procName, StringComparison.OrdinalIgnoreCase));

            if (proc == null) return null;

            string indent = match.Groups["indent"].Value;
            // The template text comes from DdlGenerator, and the lines below only change its
            // indentation.
            string template = SqlAssistant.Core.Metadata.DdlGenerator.GenerateExecTemplate(proc);
            // With no indentation, the template is returned unchanged, line endings included.
            if (string.IsNullOrEmpty(indent)) return template;

            // Indent each line of multi-line template so it sits in same column as EXEC keyword.
            var lines = template.Replace("\r\n", "\n").Split('\n');
            return string.Join(Environment.NewLine, lines.Select(l => indent + l));
        }

        /// <summary>
        /// Dots and brackets count as token characters so multi-part names stay together, and
        /// whitespace always ends a token.
        /// </summary>
        private static bool IsObjectTokenChar(char c) =>
            char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '[' || c == ']';



        /// <summary>
        /// For each unordered pair of resolved tables, three kinds of condition are collected:
        /// declared foreign keys in both directions, same-named key-like columns, and conditions
        /// inferred from column names. Fewer than two tables yields nothing.
        /// </summary>
        private static void AddJoinSuggestions(List<CompletionItem> items, List<(TableReferenceInfo Ref, DatabaseObjectInfo Object)> resolvedTables, string wordPrefix = "")
        {
            if (resolvedTables.Count < 2) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The prefix filter uses a substring test, not a starts-with test. Duplicates are
            // removed by condition text, so when an FK and a matching-column rule produce the same
            // text, only the first, with its detail, is kept.
            void TryAdd(string cond, string detail)
            {
                if (!string.IsNullOrEmpty(wordPrefix) && cond.IndexOf(wordPrefix, StringComparison.OrdinalIgnoreCase) < 0) return;
                if (!seen.Add(cond)) return;
                items.Add(new CompletionItem { Label = cond, InsertText = cond, Kind = CompletionKind.JoinCondition, Detail = detail });
            }

            for (int i = 0; i < resolvedTables.Count; i++)
            {
                for (int j = i + 1; j < resolvedTables.Count; j++)
                {
                    var t1 = resolvedTables[i];
                    var t2 = resolvedTables[j];
                    // Each side is qualified by its alias, or by the table name when it has no
                    // alias.
                    string a1 = t1.Ref.Alias ?? t1.Ref.TableName;
                    string a2 = t2.Ref.Alias ?? t2.Ref.TableName;

                    // Check FKs
                    foreach (var fk in t1.Object.OutgoingForeignKeys)
                    {
                        // Only the referenced table name is compared, not its schema.
                        if (string.Equals(fk.ReferencedTable, t2.Object.ObjectName, StringComparison.OrdinalIgnoreCase))
                            TryAdd($"{a1}.[{fk.ParentColumn}] = {a2}.[{fk.ReferencedColumn}]", "FK " + fk.ConstraintName);
                    }
                    foreach (var fk in t2.Object.OutgoingForeignKeys)
                    {
                        if (string.Equals(fk.ReferencedTable, t1.Object.ObjectName, StringComparison.OrdinalIgnoreCase))
                            TryAdd($"{a2}.[{fk.ParentColumn}] = {a1}.[{fk.ReferencedColumn}]", "FK " + fk.ConstraintName);
                    }

                    // Matching column names
                    foreach (var c1 in t1.Object.Columns)
                    {
                        foreach (var c2 in t2.Object.Columns)
                        {
                            if (string.Equals(c1.Name, c2.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                // A shared column name is suggested only when either side is a
                                // primary key or the name ends in Id, Guid or Key, for example
                                // both tables having CustomerId.
                                if (c1.IsPrimaryKey || c2.IsPrimaryKey || c1.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) || c1.Name.EndsWith("Guid", StringComparison.OrdinalIgnoreCase) || c1.Name.EndsWith("Key", StringComparison.OrdinalIgnoreCase))
                                {
                                    TryAdd($"{a1}.[{c1.Name}] = {a2}.[{c2.Name}]", "Matching key column");
                                }
                            }
                        }
                    }

                    // Infer common FK naming patterns: e.g. accounts.UserId -> Users.Id, or Users.AccountId -> accounts.Id
                    string t1NameSingle = t1.Object.ObjectName.TrimEnd('s');
                    string t2NameSingle = t2.Object.ObjectName.TrimEnd('s');
                    
                    foreach (var c1 in t1.Object.Columns)
                    {
                        // A column in t1 named after t2 plus "Id" joins to t2's primary key, or
                        // else to a column named Id. For example, Orders.UserId with Users.Id
                        // gives "o.[UserId] = u.[Id]".
                        if (c1.Name.Equals(t2.Object.ObjectName + "Id", StringComparison.OrdinalIgnoreCase) || c1.Name.Equals(t2NameSingle + "Id", StringComparison.OrdinalIgnoreCase))
                        {
                            var pk2 = t2.Object.Columns.FirstOrDefault(c => c.IsPrimaryKey) ?? t2.Object.Columns.FirstOrDefault(c => c.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
                            if (pk2 != null)
                                TryAdd($"{a1}.[{c1.Name}] = {a2}.[{pk2.Name}]", "Inferred join");
                        }
                    }

                    // Mirrors the rule above with the tables swapped, so the inference works
                    // whichever table holds the referencing column.
                    foreach (var c2 in t2.Object.Columns)
                    {
                        if (c2.Name.Equals(t1.Object.ObjectName + "Id", StringComparison.OrdinalIgnoreCase) || c2.Name.Equals(t1NameSingle + "Id", StringComparison.OrdinalIgnoreCase))
                        {
                            var pk1 = t1.Object.Columns.FirstOrDefault(c => c.IsPrimaryKey) ?? t1.Object.Columns.FirstOrDefault(c => c.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
                            if (pk1 != null)
                                TryAdd($"{a2}.[{c2.Name}] = {a1}.[{pk1.Name}]", "Inferred join");
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Filters columns by prefix and qualifies both the label and the inserted text when a
        /// qualifier is given. For example, qualifier "o" with column Id int PK gives label "o.Id",
        /// insert "o.[Id]" and Detail "Orders.Id (int PK)".
        /// </summary>
        private static void AddColumnItems(List<CompletionItem> items, DatabaseObjectInfo obj, string? qualifier, string prefix)
        {
            foreach (var col in obj.Columns)
            {
                if (!StartsWith(col.Name, prefix)) continue;
                string insert = string.IsNullOrWhiteSpace(qualifier) ? $"[{col.Name}]" : $"{qualifier}.[{col.Name}]";
                string pk = col.IsPrimaryKey ? " PK" : string.Empty;
                items.Add(new CompletionItem
                {
                    Label = string.IsNullOrWhiteSpace(qualifier) ? col.Name : $"{qualifier}.{col.Name}",
                    InsertText = insert,
                    Kind = CompletionKind.Column,
                    Detail = $"{obj.ObjectName}.{col.Name} ({col.DataType}{pk})"
                });
            }
        }

        /// <summary>
        /// Schema names are de-duplicated ignoring case, filtered by prefix, and sorted. They are
        /// inserted in brackets and tagged with the Keyword kind.
        /// </summary>
        private static void AddSchemaItems(List<CompletionItem> items, IReadOnlyList<DatabaseObjectInfo> catalog, string wordPrefix)
        {
            var schemas = catalog
                .Select(o => o.SchemaName)
                .Where(s => !string.IsNullOrWhiteSpace(s))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(s => StartsWith(s, wordPrefix))
                .OrderBy(s => s);

            foreach (var s in schemas)
            {
                items.Add(new CompletionItem { Label = s, InsertText = $"[{s}]", Kind = CompletionKind.Keyword, Detail = "Schema" });
            }
        }

        /// <summary>
        /// An exact schema-and-name match is tried first, then any schema with the same name.
        /// References that cannot be resolved are dropped, so the result can be shorter than the
        /// input, though its order is preserved.
        /// </summary>
        private static List<(TableReferenceInfo Ref, DatabaseObjectInfo Object)> ResolveTables(IReadOnlyList<TableReferenceInfo> refs, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            var list = new List<(TableReferenceInfo, DatabaseObjectInfo)>();
            foreach (var r in refs)
            {
                var obj = catalog.FirstOrDefault(o =>
                    string.Equals(o.ObjectName, r.TableName, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.SchemaName, r.SchemaName, StringComparison.OrdinalIgnoreCase))
                    ?? catalog.FirstOrDefault(o => string.Equals(o.ObjectName, r.TableName, StringComparison.OrdinalIgnoreCase));
                if (obj != null) list.Add((r, obj));
            }
            return list;
        }

        private static string ExtractCurrentStatementText(string fullSql, int caretOffset)
        {
            return ExtractCurrentStatementBounds(fullSql, caretOffset).Text;
        }

        /// <summary>
        /// Returns the absolute character offset where statement text begins and the
        /// statement text itself. Uses the statement locator, falling back to
        /// semicolon boundaries.
        /// </summary>
        private static (int Start, string Text) ExtractCurrentStatementBounds(string fullSql, int caretOffset)
        {
            if (string.IsNullOrEmpty(fullSql)) return (0, string.Empty);

            int caretClamped = Math.Max(0, Math.Min(caretOffset, fullSql.Length));
            var span = SqlAssistant.Core.Parsing.SqlStatementLocator.GetStatementAtOffset(
                fullSql, caretClamped, currentLineOnly: false);
            // A statement still being typed does not parse, and the locator then gives only the
            // caret's line; a line that parses on its own is a statement and stays as given.
            var line = SqlAssistant.Core.Parsing.SqlStatementLocator.GetLineAtOffset(fullSql, caretClamped);
            bool lineOnly = span != null && span.StartOffset == line.StartOffset && span.Length == line.Length
                && !SqlAssistant.Core.Formatting.SqlFormatter.Format(line.Text).Success;
            if (span != null && !string.IsNullOrWhiteSpace(span.Text) && !lineOnly)
                return (span.StartOffset, span.Text);

            // Fallback: ; heuristic (used when the locator finds no parsed statement at the
            // caret, or only a blank line), so the other lines of the statement count too.
            int start = fullSql.LastIndexOf(';', Math.Max(0, caretClamped - 1));
            start = start < 0 ? 0 : start + 1;
            int end = fullSql.IndexOf(';', caretClamped);
            if (end < 0) end = fullSql.Length;
            return (start, fullSql.Substring(start, end - start));
        }

        /// <summary>
        /// A null or empty prefix matches everything. Otherwise the match is a case-insensitive
        /// ordinal starts-with.
        /// </summary>
        private static bool StartsWith(string value, string prefix) =>
            string.IsNullOrEmpty(prefix) || value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Any object type other than View or StoredProcedure is shown as Table.
        /// </summary>
        private static CompletionKind ToKind(DbObjectType t) => t switch
        {
            DbObjectType.Table => CompletionKind.Table,
            DbObjectType.View => CompletionKind.View,
            DbObjectType.StoredProcedure => CompletionKind.Procedure,
            _ => CompletionKind.Table
        };
    }
}
