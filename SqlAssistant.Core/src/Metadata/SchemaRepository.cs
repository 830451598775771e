/*
 * Reads the user-created tables, views, procedures and functions from SQL Server's catalog views
 * into DatabaseObjectInfo objects, attaches their columns, foreign keys and parameters, and
 * returns each object's full definition when asked. The catalog load runs four queries in a fixed
 * order on one open connection. The object query must come first, because the later queries only
 * attach rows to object_ids it has already put in the dictionary; all other rows are dropped.
 * Definitions are held in an instance-level cache keyed by object_id and are reused only while the
 * object's modify_date matches the cached one. The connection-string overloads build a
 * SqlConnection, optionally set an access token, and hand it to the DbConnection overloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Threading;
using System.Threading.Tasks;
using SqlAssistant.Core.Models;

namespace SqlAssistant.Core.Metadata
{
    /// <summary>
    /// Loads Tier-1 metadata (object catalog, columns, foreign keys, parameters) from SQL Server using parameterless
    /// metadata queries, with Tier-3 on-demand definition/DDL retrieval cached by object and modify_date.
    /// Pass a caller-provided DbConnection when the host owns the data layer, or use the connection-string
    /// overloads that create a transient SqlConnection per request.
    /// </summary>
    public sealed class SchemaRepository
    {
        // Cache for T3 definitions: key = object_id, value = (modify_date, definition). Self-invalidating by modify_date.
        private readonly ConcurrentDictionary<int, (DateTime ModifyDate, string Definition)> _definitionCache =
            new ConcurrentDictionary<int, (DateTime, string)>();

        /// <summary>Self-contained T1 loader: owns the connection. An optional access token is set before the connection opens.</summary>
        public async Task<IReadOnlyList<DatabaseObjectInfo>> LoadTier1CatalogAsync(
            string connectionString,
            CancellationToken cancellationToken = default,
            string? accessToken = null)
        {
            // The connection starts closed and is disposed when this method returns, after the
            // awaited load has finished; the DbConnection overload opens it.
            using var conn = new SqlConnection(connectionString);
            // A null or whitespace-only token counts as absent, so the credentials in the
            // connection string are used as given.
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                conn.AccessToken = accessToken;
            }
            // All loading logic lives in the DbConnection overload, so both entry points return
            // the same shape of result.
            return await LoadTier1CatalogAsync(conn, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Loads objects, columns, foreign keys and parameters via 4 combined queries joined
        /// on object_id (no per-object queries).
        /// </summary>
        public async Task<IReadOnlyList<DatabaseObjectInfo>> LoadTier1CatalogAsync(DbConnection conn, CancellationToken cancellationToken = default)
        {
            // Keyed by object_id so that the column, key and parameter rows can find their owner
            // with one lookup; only objects from the first query ever become keys.
            var objects = new Dictionary<int, DatabaseObjectInfo>();

            // The connection is opened only when it is not already open, and this overload never
            // closes it, so a caller-owned connection stays open afterwards.
            if (conn.State != ConnectionState.Open) await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

            // Query 1: objects (tables, views, procs, functions) with dates — sys.objects + sys.schemas
            using (var cmd = conn.CreateCommand())
            {
                // is_ms_shipped = 0 excludes system objects, and the type list limits results to
                // the six codes that MapObjectType handles.
                cmd.CommandText = @"
SELECT o.object_id, s.name AS schema_name, o.name AS object_name, o.type, o.modify_date
FROM sys.objects o
INNER JOIN sys.schemas s ON s.schema_id = o.schema_id
WHERE o.is_ms_shipped = 0
  AND o.type IN ('U', 'V', 'P', 'FN', 'IF', 'TF')
ORDER BY s.name, o.name;";
                using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        var o = new DatabaseObjectInfo
                        {
                            ObjectId = reader.GetInt32(0),
                            SchemaName = reader.GetString(1),
                            ObjectName = reader.GetString(2),
                            ObjectType = MapObjectType(reader.GetString(3).Trim()),
                            ModifyDate = reader.GetDateTime(4)
                        };
                        // The indexer overwrites instead of throwing, so a repeated object_id
                        // keeps only the last row.
                        objects[o.ObjectId] = o;
                    }
                }
            }

            // Query 2: columns joined on object_id + sys.types + sys.default_constraints (PK from sys.index_columns + sys.indexes)
            using (var cmd = conn.CreateCommand())
            {
                // There is no object filter, so columns of every object are read; is_pk is 1 only
                // when the column appears in the table's primary-key index, and at most one
                // default constraint and one primary key per column keep one row per column.
                cmd.CommandText = @"
SELECT c.object_id, c.name, t.name AS type_name, c.max_length, c.precision, c.scale,
       c.is_nullable, c.is_identity,
       CASE WHEN ic.column_id IS NOT NULL THEN 1 ELSE 0 END AS is_pk,
       dc.definition AS default_def
FROM sys.columns c
INNER JOIN sys.types t ON t.user_type_id = c.user_type_id
LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
LEFT JOIN sys.indexes i ON i.object_id = c.object_id AND i.is_primary_key = 1
LEFT JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.column_id = c.column_id
ORDER BY c.object_id, c.column_id;";
                using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        int objId = reader.GetInt32(0);
                        // Columns that belong to objects outside the loaded catalog, such as
                        // system objects, are skipped here.
                        if (objects.TryGetValue(objId, out var parent))
                        {
                            parent.Columns.Add(new ColumnInfo
                            {
                                Name = reader.GetString(1),
                                DataType = reader.GetString(2),
                                MaxLength = reader.GetInt16(3),
                                Precision = reader.GetByte(4),
                                Scale = reader.GetByte(5),
                                IsNullable = reader.GetBoolean(6),
                                IsIdentity = reader.GetBoolean(7),
                                IsPrimaryKey = reader.GetInt32(8) == 1,
                                DefaultDefinition = reader.IsDBNull(9) ? null : reader.GetString(9)
                            });
                        }
                    }
                }
            }

            // Query 3: foreign keys joined on object_id + sys.columns
            using (var cmd = conn.CreateCommand())
            {
                // Joining through sys.tables keeps only table-to-table keys, and there is one row
                // per column pair, so a two-column key yields two ForeignKeyInfo objects with the
                // same ConstraintName.
                cmd.CommandText = @"
SELECT fk.name,
       ps.name, pt.name, pc.name,
       rs.name, rt.name, rc.name,
       fk.delete_referential_action_desc,
       fk.update_referential_action_desc,
       fk.parent_object_id,
       fk.referenced_object_id
FROM sys.foreign_keys fk
INNER JOIN sys.foreign_key_columns fkc ON fkc.constraint_object_id = fk.object_id
INNER JOIN sys.tables pt ON pt.object_id = fk.parent_object_id
INNER JOIN sys.schemas ps ON ps.schema_id = pt.schema_id
INNER JOIN sys.columns pc ON pc.object_id = pt.object_id AND pc.column_id = fkc.parent_column_id
INNER JOIN sys.tables rt ON rt.object_id = fk.referenced_object_id
INNER JOIN sys.schemas rs ON rs.schema_id = rt.schema_id
INNER JOIN sys.columns rc ON rc.object_id = rt.object_id AND rc.column_id = fkc.referenced_column_id;";
                using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        // The delete and update actions are the catalog's description strings,
                        // such as NO_ACTION or CASCADE.
                        var fk = new ForeignKeyInfo
                        {
                            ConstraintName = reader.GetString(0),
                            ParentSchema = reader.GetString(1),
                            ParentTable = reader.GetString(2),
                            ParentColumn = reader.GetString(3),
                            ReferencedSchema = reader.GetString(4),
                            ReferencedTable = reader.GetString(5),
                            ReferencedColumn = reader.GetString(6),
                            DeleteAction = reader.GetString(7),
                            UpdateAction = reader.GetString(8)
                        };

                        // The two object ids are read only so the key can be attached; they are
                        // not stored on ForeignKeyInfo.
                        int parentObjId = reader.GetInt32(9);
                        int refObjId = reader.GetInt32(10);

                        // The same instance goes into the parent's outgoing list and the
                        // referenced table's incoming list, so a self-referencing key appears in
                        // both lists of one object; each side is skipped on its own if it is not
                        // in the catalog.
                        if (objects.TryGetValue(parentObjId, out var parentObj))
                        {
                            parentObj.OutgoingForeignKeys.Add(fk);
                        }
                        if (objects.TryGetValue(refObjId, out var refObj))
                        {
                            refObj.IncomingForeignKeys.Add(fk);
                        }
                    }
                }
            }

            // Query 4: parameters joined on object_id (skip return_value parameter, parameter_id = 0)
            using (var cmd = conn.CreateCommand())
            {
                // parameter_id 0 is a function's return value and is excluded, and ordering by
                // parameter_id keeps parameters in declaration order.
                cmd.CommandText = @"
SELECT p.object_id, p.name, t.name AS type_name, p.max_length, p.precision, p.scale,
       p.is_output, p.has_default_value
FROM sys.parameters p
INNER JOIN sys.types t ON t.user_type_id = p.user_type_id
WHERE p.parameter_id > 0
ORDER BY p.object_id, p.parameter_id;";
                using (var reader = await cmd.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false))
                {
                    while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
                    {
                        int objId = reader.GetInt32(0);
                        if (objects.TryGetValue(objId, out var parent))
                        {
                            parent.Parameters.Add(new ParameterInfo
                            {
                                Name = reader.GetString(1),
                                DataType = reader.GetString(2),
                                MaxLength = reader.GetInt16(3),
                                Precision = reader.GetByte(4),
                                Scale = reader.GetByte(5),
                                IsOutput = reader.GetBoolean(6),
                                HasDefaultValue = reader.GetBoolean(7)
                            });
                        }
                    }
                }
            }

            // The list holds the same DatabaseObjectInfo instances that the queries filled in.
            return new List<DatabaseObjectInfo>(objects.Values);
        }

        /// <summary>Self-contained T3 fetch: owns the connection; results cached by object_id keyed on modify_date.</summary>
        public async Task<string> GetFullDefinitionAsync(
            string connectionString,
            DatabaseObjectInfo obj,
            CancellationToken cancellationToken = default,
            string? accessToken = null)
        {
            // Mirrors the connection-string catalog loader: the connection is created closed,
            // optionally given a token, and disposed after the delegated call completes.
            using var conn = new SqlConnection(connectionString);
            if (!string.IsNullOrWhiteSpace(accessToken))
            {
                conn.AccessToken = accessToken;
            }
            return await GetFullDefinitionAsync(conn, obj, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Tier-3 on-demand: fetches sys.sql_modules.definition for views, procedures and functions,
        /// or composes a CREATE TABLE DDL for tables from the loaded column/key metadata.
        /// Cached by object_id + modify_date: returns the cached string if the object's modify_date is unchanged.
        /// </summary>
        public async Task<string> GetFullDefinitionAsync(DbConnection conn, DatabaseObjectInfo obj, CancellationToken cancellationToken = default)
        {
            // The check uses the ModifyDate carried on obj from its catalog load; no query is made
            // to see whether the object changed since then.
            if (_definitionCache.TryGetValue(obj.ObjectId, out var cached) && cached.ModifyDate == obj.ModifyDate)
            {
                return cached.Definition;
            }

            string definition;

            // Tables have no sys.sql_modules row, so their DDL is built from the already loaded
            // columns and keys, and this branch never opens the connection.
            if (obj.ObjectType == DbObjectType.Table)
            {
                definition = DdlGenerator.GenerateCreateTableDdl(obj);
            }
            else
            {
                if (conn.State != ConnectionState.Open) await conn.OpenAsync(cancellationToken).ConfigureAwait(false);

                using (var cmd = conn.CreateCommand())
                {
                    // The object id is passed as a typed Int32 parameter, not concatenated into
                    // the text.
                    cmd.CommandText = "SELECT definition FROM sys.sql_modules WHERE object_id = @id;";
                    var p = cmd.CreateParameter();
                    p.ParameterName = "@id";
                    p.DbType = DbType.Int32;
                    p.Value = obj.ObjectId;
                    cmd.Parameters.Add(p);
                    // ExecuteScalar gives null when there is no row and DBNull when definition is
                    // NULL, as for encrypted modules; "as string" turns both into null, so the
                    // placeholder comment is used.
                    definition = (await cmd.ExecuteScalarAsync(cancellationToken).ConfigureAwait(false)) as string ?? $"-- Definition not available for {obj.FullName}";
                }
            }

            // The placeholder text is cached too, so a missing definition is not queried again
            // until obj carries a different modify date.
            _definitionCache[obj.ObjectId] = (obj.ModifyDate, definition);
            obj.CachedDefinition = definition;
            return definition;
        }

        /// <summary>
        /// FN, IF and TF, and any other code, fall to the default branch, so every non-U/V/P object
        /// loaded by the catalog query becomes Function.
        /// </summary>
        private static DbObjectType MapObjectType(string typeCode)
        {
            switch (typeCode)
            {
                case "U": return DbObjectType.Table;
                case "V": return DbObjectType.View;
                case "P": return DbObjectType.StoredProcedure;
                default: return DbObjectType.Function;
            }
        }
    }
}
