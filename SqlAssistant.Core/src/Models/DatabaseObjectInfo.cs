using System;
using System.Collections.Generic;

namespace SqlAssistant.Core.Models
{
    /// <summary>
    /// Represents a parsed SQL Server object representation (Table, View, or StoredProcedure).
    /// </summary>
    public sealed class DatabaseObjectInfo
    {
        /// <summary>
        /// Plain data holder; the lists are created empty and filled in place, and their setters
        /// are absent so the references never change.
        /// </summary>
        public int ObjectId { get; set; }
        public string SchemaName { get; set; } = "dbo";
        public string ObjectName { get; set; } = string.Empty;
        public DbObjectType ObjectType { get; set; }
        public DateTime ModifyDate { get; set; }

        /// <summary>Gets a readable full name with brackets, e.g. [dbo].[Customers].</summary>
        public string FullName => $"[{SchemaName}].[{ObjectName}]";

        // Populated Lists
        public List<ColumnInfo> Columns { get; } = new();
        public List<ParameterInfo> Parameters { get; } = new();
        public List<ForeignKeyInfo> OutgoingForeignKeys { get; } = new();
        public List<ForeignKeyInfo> IncomingForeignKeys { get; } = new();

        /// <summary>Optional cached view/procedure definition source text.</summary>
        public string? CachedDefinition { get; set; }
    }

    /// <summary>
    /// Represents a Table or View column definition.
    /// </summary>
    public sealed class ColumnInfo
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        /// <summary>
        /// Values are held as given; no unit conversion is done here.
        /// </summary>
        public int MaxLength { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public bool IsNullable { get; set; }
        public bool IsIdentity { get; set; }
        public bool IsPrimaryKey { get; set; }
        /// <summary>
        /// Null when the column has no default.
        /// </summary>
        public string? DefaultDefinition { get; set; }
    }

    /// <summary>
    /// Represents a Stored Procedure parameter definition.
    /// </summary>
    public sealed class ParameterInfo
    {
        public string Name { get; set; } = string.Empty;
        public string DataType { get; set; } = string.Empty;
        public int MaxLength { get; set; }
        public byte Precision { get; set; }
        public byte Scale { get; set; }
        public bool IsOutput { get; set; }
        public bool HasDefaultValue { get; set; }
    }

    /// <summary>
    /// Represents a foreign key link.
    /// </summary>
    public sealed class ForeignKeyInfo
    {
        public string ConstraintName { get; set; } = string.Empty;
        public string ParentSchema { get; set; } = "dbo";
        public string ParentTable { get; set; } = string.Empty;
        public string ParentColumn { get; set; } = string.Empty;

        public string ReferencedSchema { get; set; } = "dbo";
        public string ReferencedTable { get; set; } = string.Empty;
        public string ReferencedColumn { get; set; } = string.Empty;

        /// <summary>
        /// Both actions default to "NO_ACTION" when not set.
        /// </summary>
        public string DeleteAction { get; set; } = "NO_ACTION";
        public string UpdateAction { get; set; } = "NO_ACTION";
    }
}
