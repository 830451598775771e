/*
 * STAND-IN for SQL Server, which cannot be had here. It is not SQL Server: it is an in-memory
 * SQLite database (Microsoft.Data.Sqlite) with a second database attached as "sys", holding tables
 * named and shaped like the catalog views that SchemaRepository reads, with only the columns its
 * queries use, so that the repository's own SQL runs on it unchanged. sys.tables is a view over
 * sys.objects (type 'U'), as it is in SQL Server. The caller inserts the rows; type codes are
 * stored unpadded ('U', 'V', 'P', 'FN'), dates as 'yyyy-MM-dd HH:mm:ss' text, flags as 0/1.
 */
using System;
using System.Linq;
using Microsoft.Data.Sqlite;

namespace SqlAssistant.Stubs
{
    public sealed class SqlServerCatalog : IDisposable
    {
        // Column order here is the value order that Insert takes.
        private const string Schema = @"
ATTACH DATABASE ':memory:' AS sys;
CREATE TABLE sys.schemas (schema_id INTEGER, name TEXT);
CREATE TABLE sys.objects (object_id INTEGER, schema_id INTEGER, name TEXT, type TEXT, modify_date TEXT, is_ms_shipped INTEGER);
CREATE VIEW sys.tables AS SELECT object_id, schema_id, name FROM objects WHERE type = 'U';
CREATE TABLE sys.types (user_type_id INTEGER, name TEXT);
CREATE TABLE sys.columns (object_id INTEGER, column_id INTEGER, name TEXT, user_type_id INTEGER, max_length INTEGER, precision INTEGER, scale INTEGER, is_nullable INTEGER, is_identity INTEGER);
CREATE TABLE sys.default_constraints (parent_object_id INTEGER, parent_column_id INTEGER, definition TEXT);
CREATE TABLE sys.indexes (object_id INTEGER, index_id INTEGER, is_primary_key INTEGER);
CREATE TABLE sys.index_columns (object_id INTEGER, index_id INTEGER, column_id INTEGER);
CREATE TABLE sys.foreign_keys (object_id INTEGER, name TEXT, parent_object_id INTEGER, referenced_object_id INTEGER, delete_referential_action_desc TEXT, update_referential_action_desc TEXT);
CREATE TABLE sys.foreign_key_columns (constraint_object_id INTEGER, parent_column_id INTEGER, referenced_column_id INTEGER);
CREATE TABLE sys.parameters (object_id INTEGER, parameter_id INTEGER, name TEXT, user_type_id INTEGER, max_length INTEGER, precision INTEGER, scale INTEGER, is_output INTEGER, has_default_value INTEGER);
CREATE TABLE sys.sql_modules (object_id INTEGER, definition TEXT);";

        /// <summary>An open connection with the empty catalog in place.</summary>
        public SqliteConnection Connection { get; }

        public SqlServerCatalog()
        {
            Connection = new SqliteConnection("Data Source=:memory:");
            Connection.Open();
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = Schema;
            cmd.ExecuteNonQuery();
        }

        /// <summary>Adds one row to sys.&lt;view&gt;, values in the column order of the schema above.</summary>
        public void Insert(string view, params object?[] values)
        {
            using var cmd = Connection.CreateCommand();
            cmd.CommandText = $"INSERT INTO sys.{view} VALUES ({string.Join(", ", values.Select((_, i) => "@p" + i))});";
            for (int i = 0; i < values.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, values[i] ?? DBNull.Value);
            }
            cmd.ExecuteNonQuery();
        }

        public void Dispose() => Connection.Dispose();
    }
}
