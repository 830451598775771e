using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Snippets;

namespace SqlAssistant.Core.Completion
{
    public static class SqlCompletionEngine
    {
        /// <summary>
        /// Entries are inserted verbatim, including the fixed "TOP (100)" and the function names
        /// that end in an open parenthesis.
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
        /// Captures an optional schema and a table, each bracketed or plain, after
        /// FROM/JOIN/UPDATE/INTO, plus an optional alias with or without AS. The lookahead stops
        /// clause words from being read as aliases: "FROM dbo.Orders o WHERE" gives dbo, Orders, o,
        /// and "FROM Orders WHERE" gives no alias.
        /// </summary>
        private static readonly Regex TableRefRegex = new Regex(
            @"\b(?:FROM|JOIN|UPDATE|INTO)\s+(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[A-Za-z_][\w]*))\s*\.\s*)?(?:\[(?<table>[^\]]+)\]|(?<table>[A-Za-z_][\w]*))(?:\s+(?:AS\s+)?(?!(?:ON|WHERE|INNER|LEFT|RIGHT|FULL|CROSS|JOIN|GROUP|ORDER|HAVING|SET|VALUES|UNION|EXCEPT|INTERSECT|SELECT)\b)(?<alias>[A-Za-z_][\w]*))?",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Initials come from the first character, every uppercase letter and any character after
        /// an underscore, keeping letters only. "OrderDetails" gives "OD" and "order_items" gives
        /// "OI"; a name with no letters gives "T". A taken alias gets a counter starting at 2: with
        /// "OD" used it becomes "OD2", and with "OD" and "OD2" used it becomes "OD3". Comparison
        /// ignores case.
        /// </summary>
        public static string GenerateAlias(string objectName, IEnumerable<string>? usedAliases = null)
        {
            // A blank name returns "T" at once, before the used aliases are looked at.
            if (string.IsNullOrWhiteSpace(objectName)) return "T";
            var usedSet = new HashSet<string>(usedAliases ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase);

            var sb = new StringBuilder();
            for (int i = 0; i < objectName.Length; i++)
            {
                var c = objectName[i];
                if (i == 0 || char.IsUpper(c) || (i > 0 && objectName[i - 1] == '_'))
                {
                    if (char.IsLetter(c)) sb.Append(char.ToUpperInvariant(c));
                }
            }
            string initials = sb.Length > 0 ? sb.ToString() : "T";

            if (!usedSet.Contains(initials)) return initials;

            int counter = 2;
            while (usedSet.Contains($"{initials}{counter}")) counter++;
            return $"{initials}{counter}";
        }

        public static IReadOnlyList<TableReferenceInfo> ExtractTableReferences(string sql)
        {
            var list = new List<TableReferenceInfo>();
            if (string.IsNullOrWhiteSpace(sql)) return list;

            var matches = TableRefRegex.Matches(sql);
            foreach (Match m in matches)
            {
                var table = m.Groups["table"].Value;
                if (string.IsNullOrWhiteSpace(table)) continue;

                // An unqualified reference is recorded with schema "dbo"; ResolveTables still
                // falls back to a name-only match.
                var schema = m.Groups["schema"].Success && !string.IsNullOrWhiteSpace(m.Groups["schema"].Value)
                    ? m.Groups["schema"].Value
                    : "dbo";

                var alias = m.Groups["alias"].Success && !string.IsNullOrWhiteSpace(m.Groups["alias"].Value)
                    ? m.Groups["alias"].Value
                    : null;

                list.Add(new TableReferenceInfo
                {
                    SchemaName = schema,
                    TableName = table,
                    Alias = alias
                });
            }
            return list;
        }

        /// <summary>
        /// The branches are tried in a fixed order and each one returns: qualifier-dot, directly
        /// after ON, after "ON ... =", after FROM/JOIN/INTO/UPDATE, after EXEC/EXECUTE, then the
        /// general list. Reordering them changes which suggestions win.
        /// </summary>
        public static IReadOnlyList<CompletionItem> GetCompletions(string fullSql, int caretOffset, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            var result = new List<CompletionItem>();
            if (fullSql == null) fullSql = string.Empty;
            // Clamping keeps Substring from throwing on a caret outside the text.
            caretOffset = Math.Max(0, Math.Min(caretOffset, fullSql.Length));

            string beforeCaret = fullSql.Substring(0, caretOffset);
            // Table references come only from the current statement, while the keyword tests below
            // look at all text before the caret.
            string currentStmt = ExtractCurrentStatementText(fullSql, caretOffset);
            var refs = ExtractTableReferences(currentStmt);
            var resolvedTables = ResolveTables(refs, catalog);

            // Matches a qualifier and dot ending right at the caret. "o.Cu" gives q "o" and prefix
            // "Cu"; "[dbo]." gives q "dbo" and an empty prefix.
            var dotMatch = Regex.Match(beforeCaret, @"(?:\[(?<q>[^\]]+)\]|(?<q>[A-Za-z_][\w]*))\.(?<prefix>[A-Za-z0-9_]*)$");
            if (dotMatch.Success)
            {
                var qualifier = dotMatch.Groups["q"].Value;
                var prefix = dotMatch.Groups["prefix"].Value;

                // With no match, FirstOrDefault yields the default tuple, whose Object is null.
                // The check below relies on that to fall through to the schema lookup.
                var alias = resolvedTables.FirstOrDefault(r => 
                    string.Equals(r.Ref.Alias, qualifier, StringComparison.OrdinalIgnoreCase) || 
                    string.Equals(r.Ref.TableName, qualifier, StringComparison.OrdinalIgnoreCase));

                if (alias.Object != null)
                {
                    AddColumnItems(result, alias.Object, null, prefix); 
                    return result;
                }

                // A qualifier directly after FROM/JOIN/INTO/UPDATE is a schema being picked, so
                // tables and views get a generated alias in the insert text.
                bool isSchemaSelection = Regex.IsMatch(beforeCaret.Substring(0, dotMatch.Index), @"\b(?:FROM|JOIN|INTO|UPDATE)\s*$", RegexOptions.IgnoreCase);

                // Aliases come from all references, including ones not in the catalog, so a
                // generated alias does not collide with them either.
                var usedAliases = refs.Where(r => !string.IsNullOrWhiteSpace(r.Alias)).Select(r => r.Alias!).ToList();

                // A qualifier that matches no alias or table is read as a schema name.
                foreach (var obj in catalog.Where(o => string.Equals(o.SchemaName, qualifier, StringComparison.OrdinalIgnoreCase) && StartsWith(o.ObjectName, prefix)))
                {
                    var aliasForInsert = isSchemaSelection && (obj.ObjectType == DbObjectType.Table || obj.ObjectType == DbObjectType.View)
                        ? GenerateAlias(obj.ObjectName, usedAliases)
                        : null;

                    result.Add(new CompletionItem
                    {
                        Label = aliasForInsert != null ? $"{obj.ObjectName} ({aliasForInsert})" : obj.ObjectName,
                        InsertText = aliasForInsert != null ? $"[{obj.ObjectName}] {aliasForInsert}" : $"[{obj.ObjectName}]",
                        Kind = ToKind(obj.ObjectType),
                        Detail = aliasForInsert != null ? $"{obj.SchemaName}.{obj.ObjectName} ({obj.ObjectType}, alias: {aliasForInsert})" : $"{obj.SchemaName}.{obj.ObjectName} ({obj.ObjectType})"
                    });
                }
                return result;
            }

            var wordMatch = Regex.Match(beforeCaret, @"(?<prefix>[A-Za-z_][\w]*)$");
            string wordPrefix = wordMatch.Success ? wordMatch.Groups["prefix"].Value : string.Empty;

            // Removing the partial word and trailing whitespace lets the keyword tests below
            // anchor at the end.
            string beforeWithoutPrefix = beforeCaret.Substring(0, beforeCaret.Length - wordPrefix.Length).TrimEnd();

            // Directly after ON, join conditions come first, then the columns of every resolved
            // table, qualified by alias or table name.
            if (Regex.IsMatch(beforeWithoutPrefix, @"\bON$", RegexOptions.IgnoreCase))
            {
                AddJoinSuggestions(result, resolvedTables, wordPrefix);

                foreach (var (tr, obj) in resolvedTables)
                {
                    var qualifier = tr.Alias ?? tr.TableName;
                    AddColumnItems(result, obj, qualifier, wordPrefix);
                }
                return result;
            }

            // Any "=" after an ON, with no ';' in between, counts, so the right side of a join
            // condition gets qualified columns.
            if (Regex.IsMatch(beforeWithoutPrefix, @"\bON\b[^;]*=\s*$", RegexOptions.IgnoreCase))
            {
                foreach (var (tr, obj) in resolvedTables)
                {
                    var qualifier = tr.Alias ?? tr.TableName;
                    AddColumnItems(result, obj, qualifier, wordPrefix);
                }
                return result;
            }

            if (Regex.IsMatch(beforeWithoutPrefix, @"\b(?:FROM|JOIN|INTO|UPDATE)$", RegexOptions.IgnoreCase))
            {
                var usedAliases = refs.Where(r => !string.IsNullOrWhiteSpace(r.Alias)).Select(r => r.Alias!).ToList();

                AddSchemaItems(result, catalog, wordPrefix);

                // The prefix is tested against the name and against "schema.name". Because the
                // prefix holds no dot here, "sa" also lists every table in schema "sales".
                foreach (var obj in catalog.Where(o => (o.ObjectType == DbObjectType.Table || o.ObjectType == DbObjectType.View) &&
                                                       (StartsWith(o.ObjectName, wordPrefix) || StartsWith(o.SchemaName + "." + o.ObjectName, wordPrefix))))
                {
                    // Each candidate's alias is computed against the existing aliases only.
                    // Candidates may share one, since just one item is inserted.
                    var newAlias = GenerateAlias(obj.ObjectName, usedAliases);
                    result.Add(new CompletionItem
                    {
                        Label = $"{obj.SchemaName}.{obj.ObjectName} ({newAlias})",
                        InsertText = $"[{obj.SchemaName}].[{obj.ObjectName}] {newAlias}",
                        Kind = ToKind(obj.ObjectType),
                        Detail = $"{obj.ObjectType} (alias: {newAlias}, {obj.Columns.Count} cols)"
                    });
                }
                return result;
            }

            if (Regex.IsMatch(beforeWithoutPrefix, @"\b(?:EXEC|EXECUTE)$", RegexOptions.IgnoreCase))
            {
                AddSchemaItems(result, catalog, wordPrefix);

                foreach (var sp in catalog.Where(o => o.ObjectType == DbObjectType.StoredProcedure &&
                                                      (StartsWith(o.ObjectName, wordPrefix) || StartsWith(o.SchemaName + "." + o.ObjectName, wordPrefix))))
                {
                    result.Add(new CompletionItem
                    {
                        Label = $"{sp.SchemaName}.{sp.ObjectName}",
                        InsertText = $"[{sp.SchemaName}].[{sp.ObjectName}]",
                        Kind = CompletionKind.Procedure,
                        Detail = $"Stored Procedure ({sp.Parameters.Count} params)"
                    });
                }
                return result;
            }

            // Items are appended in this order: snippets, columns, schemas, tables and views,
            // keywords.
            foreach (var kvp in SqlSnippetProvider.Snippets)
            {
                if (StartsWith(kvp.Key, wordPrefix))
                {
                    result.Add(new CompletionItem
                    {
                        Label = kvp.Key,
                        InsertText = kvp.Value,
                        Kind = CompletionKind.Snippet,
                        Detail = $"Snippet → {kvp.Value.Replace("\r\n", " ")}"
                    });
                }
            }

            // Columns are qualified only when more than one table resolved; with one table, bare
            // names are unambiguous.
            var isMultiTable = resolvedTables.Count > 1;
            foreach (var (tr, obj) in resolvedTables)
            {
                var qualifier = isMultiTable ? (tr.Alias ?? tr.TableName) : null;
                AddColumnItems(result, obj, qualifier, wordPrefix);
            }

            AddSchemaItems(result, catalog, wordPrefix);

            foreach (var obj in catalog.Where(o => (o.ObjectType == DbObjectType.Table || o.ObjectType == DbObjectType.View) &&
                                                   (StartsWith(o.ObjectName, wordPrefix) || StartsWith(o.SchemaName + "." + o.ObjectName, wordPrefix))))
            {
                result.Add(new CompletionItem
                {
                    Label = $"{obj.SchemaName}.{obj.ObjectName}",
                    InsertText = $"[{obj.SchemaName}].[{obj.ObjectName}]",
                    Kind = ToKind(obj.ObjectType),
                    Detail = $"{obj.ObjectType} ({obj.Columns.Count} cols)"
                });
            }

            foreach (var kw in CommonKeywords)
            {
                if (StartsWith(kw, wordPrefix))
                {
                    result.Add(new CompletionItem
                    {
                        Label = kw,
                        InsertText = kw,
                        Kind = CompletionKind.Keyword,
                        Detail = "T-SQL Keyword"
                    });
                }
            }

            return result;
        }

        public static string? ExpandWildcard(string sql, int caretOffset, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            // Returns null when the text is blank, the catalog is empty, no table resolves, no
            // SELECT-star matches, the alias matches no table, or the tables have no columns.
            if (string.IsNullOrWhiteSpace(sql) || catalog.Count == 0) return null;

            string currentStmt = ExtractCurrentStatementText(sql, caretOffset);
            var refs = ExtractTableReferences(currentStmt);
            var resolved = ResolveTables(refs, catalog);
            if (resolved.Count == 0) return null;

            var match = WildcardRegex.Match(sql);
            if (!match.Success) return null;

            var aliasFilter = match.Groups["alias"].Value;
            var scopeTables = string.IsNullOrWhiteSpace(aliasFilter)
                ? resolved
                : resolved.Where(r =>
                    string.Equals(r.Ref.Alias, aliasFilter, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(r.Ref.TableName, aliasFilter, StringComparison.OrdinalIgnoreCase)).ToList();

            if (scopeTables.Count == 0) return null;

            // An alias filter forces qualified names even for a single table, so "o.*" expands to
            // "o.[Id], ..." rather than to bare columns.
            var multiTable = scopeTables.Count > 1 || !string.IsNullOrWhiteSpace(aliasFilter);
            var newCols = new List<string>();

            foreach (var (tr, obj) in scopeTables)
            {
                // The filter text is reused as typed, so "Orders.*" keeps the Orders qualifier
                // even when the table has an alias.
                var q = string.IsNullOrWhiteSpace(aliasFilter) ? (tr.Alias ?? tr.TableName) : aliasFilter;
                foreach (var col in obj.Columns)
                {
                    newCols.Add(multiTable ? $"{q}.[{col.Name}]" : $"[{col.Name}]");
                }
            }

            if (newCols.Count == 0) return null;

            var starGroup = match.Groups["star"];
            // Starting at the alias replaces "o.*" as a whole and leaves SELECT, DISTINCT and TOP
            // in place. "SELECT TOP (5) o.* FROM Orders o" becomes "SELECT TOP (5) o.[Id],
            // o.[Total] FROM Orders o" when Orders has those two columns.
            var replacementStartIndex = match.Groups["alias"].Success ? match.Groups["alias"].Index : starGroup.Index;
            var replacementEndIndex = starGroup.Index + starGroup.Length;

            return sql.Substring(0, replacementStartIndex)
                 + string.Join(", ", newCols)
                 + sql.Substring(replacementEndIndex);
        }

        public static (DatabaseObjectInfo? Object, int StartOffset, int Length) FindObjectAtOffset(string sql, int offset, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            if (string.IsNullOrEmpty(sql) || catalog == null || catalog.Count == 0)
                return (null, 0, 0);

            offset = Math.Max(0, Math.Min(offset, sql.Length));

            // A caret at the very end would index past the string, so it is moved onto the last
            // character.
            int caretAwareOffset = offset == sql.Length && offset > 0 ? offset - 1 : offset;
            // When the caret sits just past a word, before a space, comma or parenthesis, the word
            // on its left is used.
            if (!IsObjectTokenChar(sql[caretAwareOffset]) && caretAwareOffset > 0 && IsObjectTokenChar(sql[caretAwareOffset - 1]))
            {
                caretAwareOffset -= 1;
            }

            if (!IsObjectTokenChar(sql[caretAwareOffset]))
                return (null, 0, 0);

            int s = caretAwareOffset;
            while (s > 0 && IsObjectTokenChar(sql[s - 1])) s--;

            int e = caretAwareOffset;
            while (e < sql.Length && IsObjectTokenChar(sql[e])) e++;

            var wordText = sql.Substring(s, e - s);
            // Only the last two dotted parts count: "db.dbo.Orders" looks up schema dbo and name
            // Orders. "dbo." leaves an empty name and returns no object.
            var parts = wordText.Split(new[] { '.' });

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

            if (string.IsNullOrWhiteSpace(name))
                return (null, 0, 0);

            DatabaseObjectInfo? obj = null;
            if (!string.IsNullOrWhiteSpace(schema))
            {
                obj = catalog.FirstOrDefault(o => 
                    string.Equals(o.SchemaName, schema, StringComparison.OrdinalIgnoreCase) && 
                    string.Equals(o.ObjectName, name, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                // An unqualified name prefers dbo, then the first catalog entry with that name in
                // any schema.
                obj = catalog.FirstOrDefault(o => string.Equals(o.SchemaName, "dbo", StringComparison.OrdinalIgnoreCase) && string.Equals(o.ObjectName, name, StringComparison.OrdinalIgnoreCase))
                   ?? catalog.FirstOrDefault(o => string.Equals(o.ObjectName, name, StringComparison.OrdinalIgnoreCase));
            }

            if (obj == null)
                return (null, 0, 0);

            // The range spans the whole token, including schema and brackets: 14 characters for
            // "[dbo].[Orders]".
            return (obj, s, e - s);
        }

        /// <summary>
        /// Works only when the line holds nothing but EXEC or EXECUTE and a procedure name,
        /// optionally schema-qualified. The leading whitespace becomes the indent of every template
        /// line. Returns null when the procedure is not in the catalog.
        /// </summary>
        public static string? TryExpandExecAtLine(string lineBeforeCaret, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            if (string.IsNullOrWhiteSpace(lineBeforeCaret) || catalog == null || catalog.Count == 0)
                return null;

            var execMatch = ExecLineRegex.Match(lineBeforeCaret);
            if (!execMatch.Success)
                return null;

            // Without a schema, the lookup prefers dbo, then any schema.
            var schema = execMatch.Groups["schema"].Success ? execMatch.Groups["schema"].Value : string.Empty;
            var procName = execMatch.Groups["proc"].Value;

            if (string.IsNullOrWhiteSpace(procName))
                return null;

            DatabaseObjectInfo? proc = null;
            if (string.IsNullOrWhiteSpace(schema))
            {
                proc = catalog.FirstOrDefault(o => o.ObjectType == DbObjectType.StoredProcedure &&
                    string.Equals(o.SchemaName, "dbo", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.ObjectName, procName, StringComparison.OrdinalIgnoreCase))
                    ?? catalog.FirstOrDefault(o => o.ObjectType == DbObjectType.StoredProcedure &&
                        string.Equals(o.ObjectName, procName, StringComparison.OrdinalIgnoreCase));
            }
            else
            {
                proc = catalog.FirstOrDefault(o => o.ObjectType == DbObjectType.StoredProcedure &&
                    string.Equals(o.SchemaName, schema, StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(o.ObjectName, procName, StringComparison.OrdinalIgnoreCase));
            }

            if (proc == null)
                return null;

            var indent = execMatch.Groups["indent"].Value;
            var template = SqlAssistant.Core.Metadata.DdlGenerator.GenerateExecTemplate(proc);

            if (string.IsNullOrEmpty(indent))
                return template;

            // CRLF is reduced to LF before splitting so no line keeps a stray '\r'. Lines are
            // rejoined with Environment.NewLine, each with the indent.
            var lines = template.Replace("\r\n", "\n").Split('\n');
            return string.Join(Environment.NewLine, lines.Select(l => indent + l));
        }

        /// <summary>
        /// Dots and brackets count as token characters, so a qualified, bracketed name scans as one
        /// token.
        /// </summary>
        private static bool IsObjectTokenChar(char c)
        {
            return char.IsLetterOrDigit(c) || c == '_' || c == '.' || c == '[' || c == ']';
        }

        private static void AddJoinSuggestions(List<CompletionItem> items, List<(TableReferenceInfo Ref, DatabaseObjectInfo Object)> resolvedTables, string wordPrefix = "")
        {
            // Join conditions need two resolved tables. Each unordered pair is examined once, with
            // i < j.
            if (resolvedTables.Count < 2) return;

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            void TryAdd(string cond, string detail)
            {
                // Filtering is by containment, not prefix: "Cust" keeps "o.[CustomerId] = c.[Id]".
                if (!string.IsNullOrEmpty(wordPrefix) && cond.IndexOf(wordPrefix, StringComparison.OrdinalIgnoreCase) < 0)
                    return;

                // The set ignores case, so a condition found both by foreign key and by name
                // matching is added once, with the first detail (the FK one).
                if (!seen.Add(cond)) return;
                
                items.Add(new CompletionItem
                {
                    Label = cond,
                    InsertText = cond,
                    Kind = CompletionKind.JoinCondition,
                    Detail = detail
                });
            }

            for (int i = 0; i < resolvedTables.Count; i++)
            {
                for (int j = i + 1; j < resolvedTables.Count; j++)
                {
                    var t1 = resolvedTables[i];
                    var t2 = resolvedTables[j];
                    var a1 = t1.Ref.Alias ?? t1.Ref.TableName;
                    var a2 = t2.Ref.Alias ?? t2.Ref.TableName;

                    // Only the referenced table name is compared with the other table's object
                    // name.
                    foreach (var fk in t1.Object.OutgoingForeignKeys)
                    {
                        if (string.Equals(fk.ReferencedTable, t2.Object.ObjectName, StringComparison.OrdinalIgnoreCase))
                        {
                            TryAdd($"{a1}.[{fk.ParentColumn}] = {a2}.[{fk.ReferencedColumn}]", $"FK {fk.ConstraintName}");
                        }
                    }

                    foreach (var fk in t2.Object.OutgoingForeignKeys)
                    {
                        if (string.Equals(fk.ReferencedTable, t1.Object.ObjectName, StringComparison.OrdinalIgnoreCase))
                        {
                            TryAdd($"{a2}.[{fk.ParentColumn}] = {a1}.[{fk.ReferencedColumn}]", $"FK {fk.ConstraintName}");
                        }
                    }

                    foreach (var col1 in t1.Object.Columns)
                    {
                        foreach (var col2 in t2.Object.Columns)
                        {
                            if (string.Equals(col1.Name, col2.Name, StringComparison.OrdinalIgnoreCase))
                            {
                                // Same-named columns are proposed when either side is a primary
                                // key or the name ends in Id, Guid or Key. The names are equal, so
                                // checking col1 alone is enough.
                                if (col1.IsPrimaryKey || col2.IsPrimaryKey || 
                                    col1.Name.EndsWith("Id", StringComparison.OrdinalIgnoreCase) || 
                                    col1.Name.EndsWith("Guid", StringComparison.OrdinalIgnoreCase) || 
                                    col1.Name.EndsWith("Key", StringComparison.OrdinalIgnoreCase))
                                {
                                    TryAdd($"{a1}.[{col1.Name}] = {a2}.[{col2.Name}]", $"Matching key column");
                                }
                            }
                        }
                    }

                    // TrimEnd drops every trailing 's', so "Orders" gives "Order" and "Class"
                    // gives "Cla". Both the plain and the trimmed names are tried as "<name>Id".
                    var t1Singular = t1.Object.ObjectName.TrimEnd('s');
                    var t2Singular = t2.Object.ObjectName.TrimEnd('s');

                    foreach (var col in t1.Object.Columns)
                    {
                        if (col.Name.Equals($"{t2.Object.ObjectName}Id", StringComparison.OrdinalIgnoreCase) || 
                            col.Name.Equals($"{t2Singular}Id", StringComparison.OrdinalIgnoreCase))
                        {
                            // The target is the first primary-key column, else a column named Id.
                            // With neither, nothing is offered.
                            var pk2 = t2.Object.Columns.FirstOrDefault(c => c.IsPrimaryKey) ?? t2.Object.Columns.FirstOrDefault(c => c.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
                            if (pk2 != null)
                            {
                                TryAdd($"{a1}.[{col.Name}] = {a2}.[{pk2.Name}]", $"Inferred join");
                            }
                        }
                    }

                    foreach (var col in t2.Object.Columns)
                    {
                        if (col.Name.Equals($"{t1.Object.ObjectName}Id", StringComparison.OrdinalIgnoreCase) || 
                            col.Name.Equals($"{t1Singular}Id", StringComparison.OrdinalIgnoreCase))
                        {
                            var pk1 = t1.Object.Columns.FirstOrDefault(c => c.IsPrimaryKey) ?? t1.Object.Columns.FirstOrDefault(c => c.Name.Equals("Id", StringComparison.OrdinalIgnoreCase));
                            if (pk1 != null)
                            {
                                TryAdd($"{a2}.[{col.Name}] = {a1}.[{pk1.Name}]", $"Inferred join");
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Without a qualifier, the insert text is the bracketed bare name. The detail names the
        /// owning object and marks primary keys.
        /// </summary>
        private static void AddColumnItems(List<CompletionItem> items, DatabaseObjectInfo obj, string? qualifier, string prefix)
        {
            foreach (var col in obj.Columns)
            {
                if (StartsWith(col.Name, prefix))
                {
                    var insertText = string.IsNullOrWhiteSpace(qualifier)
                        ? $"[{col.Name}]"
                        : $"{qualifier}.[{col.Name}]";

                    var pk = col.IsPrimaryKey ? " PK" : string.Empty;

                    items.Add(new CompletionItem
                    {
                        Label = string.IsNullOrWhiteSpace(qualifier) ? col.Name : $"{qualifier}.{col.Name}",
                        InsertText = insertText,
                        Kind = CompletionKind.Column,
                        Detail = $"{obj.ObjectName}.{col.Name} ({col.DataType}{pk})"
                    });
                }
            }
        }

        private static void AddSchemaItems(List<CompletionItem> items, IReadOnlyList<DatabaseObjectInfo> catalog, string wordPrefix)
        {
            // Schema names are de-duplicated ignoring case, sorted, and given the Keyword kind.
            foreach (var schemaName in catalog.Select(o => o.SchemaName)
                                              .Where(s => !string.IsNullOrWhiteSpace(s))
                                              .Distinct(StringComparer.OrdinalIgnoreCase)
                                              .Where(s => StartsWith(s, wordPrefix))
                                              .OrderBy(s => s))
            {
                items.Add(new CompletionItem
                {
                    Label = schemaName,
                    InsertText = $"[{schemaName}]",
                    Kind = CompletionKind.Keyword,
                    Detail = "Schema"
                });
            }
        }

        /// <summary>
        /// Tries schema and name together, then name alone in any schema. References with no
        /// catalog entry are dropped, and the rest keep their order.
        /// </summary>
        private static List<(TableReferenceInfo Ref, DatabaseObjectInfo Object)> ResolveTables(IReadOnlyList<TableReferenceInfo> refs, IReadOnlyList<DatabaseObjectInfo> catalog)
        {
            var resolved = new List<(TableReferenceInfo, DatabaseObjectInfo)>();
            foreach (var r in refs)
            {
                var obj = catalog.FirstOrDefault(o => string.Equals(o.ObjectName, r.TableName, StringComparison.OrdinalIgnoreCase) && string.Equals(o.SchemaName, r.SchemaName, StringComparison.OrdinalIgnoreCase))
                       ?? catalog.FirstOrDefault(o => string.Equals(o.ObjectName, r.TableName, StringComparison.OrdinalIgnoreCase));
                if (obj != null)
                {
                    resolved.Add((r, obj));
                }
            }
            return resolved;
        }

        private static string ExtractCurrentStatementText(string fullSql, int caretOffset)
        {
            // The statement runs from just after the last ';' before the caret up to the next ';'
            // at or after it. For "SELECT 1; SELECT * FROM T" with the caret at the end, the text
            // is " SELECT * FROM T". A caret right after a ';' starts a new, possibly empty
            // statement.
            int lastSemi = fullSql.LastIndexOf(';', Math.Max(0, caretOffset - 1));
            int startIdx = lastSemi < 0 ? 0 : lastSemi + 1;

            int nextSemi = fullSql.IndexOf(';', caretOffset);
            int endIdx = nextSemi < 0 ? fullSql.Length : nextSemi;

            return fullSql.Substring(startIdx, endIdx - startIdx);
        }

        private static bool StartsWith(string value, string prefix)
        {
            // An empty prefix matches everything. Matching is ordinal and ignores case.
            return string.IsNullOrEmpty(prefix) || value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        private static CompletionKind ToKind(DbObjectType t)
        {
            // Types other than Table, View and StoredProcedure are shown as tables.
            return t switch
            {
                DbObjectType.Table => CompletionKind.Table,
                DbObjectType.View => CompletionKind.View,
                DbObjectType.StoredProcedure => CompletionKind.Procedure,
                _ => CompletionKind.Table
            };
        }

        /// <summary>
        /// Matches a star right after SELECT, an optional DISTINCT and an optional TOP (n), with an
        /// optional "alias." before it. "SELECT COUNT(*)" and "SELECT a, *" do not match.
        /// </summary>
        private static readonly Regex WildcardRegex = new Regex(
            @"(?<prefix>\bSELECT\s+(?:DISTINCT\s+)?(?:TOP\s*\(\s*\d+\s*\)\s*)?)(?:(?<alias>[A-Za-z_][\w]*)\s*\.\s*)?(?<star>\*)",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// Anchored at both ends, so any text after the name, such as parameters, prevents a match.
        /// </summary>
        private static readonly Regex ExecLineRegex = new Regex(
            @"^(?<indent>\s*)(?:EXEC|EXECUTE)\s+(?:(?:\[(?<schema>[^\]]+)\]|(?<schema>[A-Za-z_][\w]*))\s*\.\s*)?(?:\[(?<proc>[^\]]+)\]|(?<proc>[A-Za-z_][\w]*))\s*$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);
    }
}
