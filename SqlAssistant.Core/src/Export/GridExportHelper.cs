/*
 * Turns results-grid cell values into text for the clipboard or a file: an IN (...) list, a whole
 * WHERE [col] IN (...) clause, one INSERT statement per row, and a UTF-8 CSV file with a
 * byte-order mark. Cell values arrive as strings, with the grid's NULL already turned into null.
 * Text that reads as an invariant-culture number is written bare; any other text becomes an
 * N'...' literal with quotes doubled.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace SqlAssistant.Core.Export
{
    public static class GridExportHelper
    {
        /// <summary>
        /// "IN (1, 2, N'a''b')": nulls left out, repeats dropped when distinct (first place kept),
        /// and a line break with a four-space indent after every valuesPerLine values. No value
        /// left gives an empty string.
        /// </summary>
        public static string FormatAsInClause(IEnumerable<object?> values, bool distinct, int valuesPerLine)
        {
            var literals = values.Where(v => !IsNull(v)).Select(ToSqlLiteral);
            if (distinct)
            {
                literals = literals.Distinct(StringComparer.Ordinal);
            }

            var list = literals.ToList();
            if (list.Count == 0)
            {
                return string.Empty;
            }

            var sb = new StringBuilder("IN (");
            for (int i = 0; i < list.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(valuesPerLine > 0 && i % valuesPerLine == 0 ? "," + Environment.NewLine + "    " : ", ");
                }
                sb.Append(list[i]);
            }

            return sb.Append(')').ToString();
        }

        /// <summary>"WHERE [Col] IN (...)"; a null or blank name gives [Column].</summary>
        public static string FormatAsWhereInClause(string? columnName, IEnumerable<object?> values)
        {
            var inClause = FormatAsInClause(values, true, 10);
            if (inClause.Length == 0)
            {
                return string.Empty;
            }

            return "WHERE " + Bracket(string.IsNullOrWhiteSpace(columnName) ? "Column" : columnName!) + " " + inClause;
        }

        /// <summary>
        /// One "INSERT INTO [Table] ([A], [B]) VALUES (...);" line per row; a short row is filled
        /// with NULL. No columns or no rows gives an empty string.
        /// </summary>
        public static string FormatAsInsertStatements(string tableName, IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<object?>> rows)
        {
            if (columns.Count == 0 || rows.Count == 0)
            {
                return string.Empty;
            }

            var prefix = "INSERT INTO " + Bracket(tableName) + " (" + string.Join(", ", columns.Select(Bracket)) + ") VALUES (";
            var sb = new StringBuilder();
            foreach (var row in rows)
            {
                var cells = Enumerable.Range(0, columns.Count).Select(i => i < row.Count ? ToSqlLiteral(row[i]) : "NULL");
                sb.Append(prefix).Append(string.Join(", ", cells)).AppendLine(");");
            }

            return sb.ToString();
        }

        /// <summary>
        /// A header line and one line per row, CRLF line ends, as UTF-8 bytes behind a byte-order
        /// mark. Fields holding a comma, a quote or a line break are quoted with quotes doubled;
        /// null is an empty field.
        /// </summary>
        public static byte[] ExportToCsvUtf8Bom(IReadOnlyList<string> columns, IReadOnlyList<IReadOnlyList<object?>> rows)
        {
            var sb = new StringBuilder();
            sb.Append(string.Join(",", columns.Select(CsvField))).Append("\r\n");
            foreach (var row in rows)
            {
                sb.Append(string.Join(",", row.Select(CsvField))).Append("\r\n");
            }

            var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
            return encoding.GetPreamble().Concat(encoding.GetBytes(sb.ToString())).ToArray();
        }

        private static bool IsNull(object? value) => value == null || value is DBNull;

        private static string ToSqlLiteral(object? value)
        {
            if (IsNull(value))
            {
                return "NULL";
            }

            var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            if (decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out _))
            {
                return text;
            }

            return "N'" + text.Replace("'", "''") + "'";
        }

        private static string Bracket(string name) => "[" + name.Replace("]", "]]") + "]";

        private static string CsvField(object? value)
        {
            var text = IsNull(value) ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            return text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0
                ? "\"" + text.Replace("\"", "\"\"") + "\""
                : text;
        }
    }
}
