/*
 * Builds script text from loaded catalog metadata, with no query of its own: a CREATE TABLE
 * statement for a table (columns in catalog order, then the primary key and the outgoing foreign
 * keys), and an EXEC call template for a procedure with a placeholder per parameter. Lengths come
 * as sys.columns/sys.parameters give them, in bytes, so the byte-to-character conversion for the
 * n-types is done here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SqlAssistant.Core.Models;

namespace SqlAssistant.Core.Metadata
{
    public static class DdlGenerator
    {
        private static readonly HashSet<string> NumericTypes = new(StringComparer.OrdinalIgnoreCase)
        {
            "bit", "tinyint", "smallint", "int", "bigint", "decimal", "numeric", "money", "smallmoney", "float", "real"
        };

        /// <summary>
        /// CREATE TABLE [schema].[name] with one line per column, then a PRIMARY KEY constraint and
        /// one FOREIGN KEY constraint per outgoing key (rows sharing a ConstraintName form one key).
        /// </summary>
        public static string GenerateCreateTableDdl(DatabaseObjectInfo obj)
        {
            var lines = new List<string>();
            foreach (var c in obj.Columns)
            {
                var line = $"[{c.Name}] {FormatType(c.DataType, c.MaxLength, c.Precision, c.Scale)}";
                if (c.IsIdentity) line += " IDENTITY(1,1)";
                line += c.IsNullable ? " NULL" : " NOT NULL";
                if (c.DefaultDefinition != null) line += " DEFAULT " + c.DefaultDefinition;
                lines.Add(line);
            }

            var keyColumns = obj.Columns.Where(c => c.IsPrimaryKey).Select(c => $"[{c.Name}]").ToList();
            if (keyColumns.Count > 0)
            {
                lines.Add($"PRIMARY KEY ({string.Join(", ", keyColumns)})");
            }

            // GroupBy keeps the order in which each constraint name first appears.
            foreach (var fk in obj.OutgoingForeignKeys.GroupBy(f => f.ConstraintName))
            {
                var first = fk.First();
                var line = $"CONSTRAINT [{fk.Key}] FOREIGN KEY ({string.Join(", ", fk.Select(f => $"[{f.ParentColumn}]"))}) " +
                           $"REFERENCES [{first.ReferencedSchema}].[{first.ReferencedTable}] ({string.Join(", ", fk.Select(f => $"[{f.ReferencedColumn}]"))})";
                if (first.DeleteAction != "NO_ACTION") line += " ON DELETE " + first.DeleteAction.Replace('_', ' ');
                if (first.UpdateAction != "NO_ACTION") line += " ON UPDATE " + first.UpdateAction.Replace('_', ' ');
                lines.Add(line);
            }

            var sb = new StringBuilder();
            sb.AppendLine($"CREATE TABLE {obj.FullName}");
            sb.AppendLine("(");
            sb.AppendLine("    " + string.Join("," + Environment.NewLine + "    ", lines));
            sb.Append(");");
            return sb.ToString();
        }

        /// <summary>
        /// EXEC [schema].[name] with one "@p = placeholder" line per parameter; OUTPUT parameters
        /// are passed as "@p = @p OUTPUT".
        /// </summary>
        public static string GenerateExecTemplate(DatabaseObjectInfo proc)
        {
            if (proc.Parameters.Count == 0)
            {
                return $"EXEC {proc.FullName};";
            }

            var args = proc.Parameters.Select(p => p.IsOutput
                ? $"    {p.Name} = {p.Name} OUTPUT"
                : $"    {p.Name} = {Placeholder(p.DataType)}");
            return $"EXEC {proc.FullName}" + Environment.NewLine + string.Join("," + Environment.NewLine, args) + ";";
        }

        private static string Placeholder(string dataType)
        {
            var type = dataType.ToLowerInvariant();
            if (NumericTypes.Contains(type)) return "0";
            if (type == "nchar" || type == "nvarchar" || type == "ntext") return "N''";
            if (type == "char" || type == "varchar" || type == "text") return "''";
            return "NULL";
        }

        private static string FormatType(string dataType, int maxLength, byte precision, byte scale)
        {
            switch (dataType.ToLowerInvariant())
            {
                case "char":
                case "varchar":
                case "binary":
                case "varbinary":
                    return maxLength == -1 ? $"{dataType}(MAX)" : $"{dataType}({maxLength})";
                case "nchar":
                case "nvarchar":
                    return maxLength == -1 ? $"{dataType}(MAX)" : $"{dataType}({maxLength / 2})";
                case "decimal":
                case "numeric":
                    return $"{dataType}({precision}, {scale})";
                case "datetime2":
                case "time":
                case "datetimeoffset":
                    return $"{dataType}({scale})";
                default:
                    return dataType;
            }
        }
    }
}
