/*
 * Loads a catalog through the schema repository from a stub server whose system-catalog tables are
 * filled row by row, then checks the objects, columns, keys, parameters and definitions it builds.
 * Separate tests feed hand-built objects to the DDL generator and check the exact CREATE TABLE and
 * EXEC template text.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using SqlAssistant.Core.Metadata;
using SqlAssistant.Core.Models;
using SqlAssistant.Stubs;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class SchemaCatalogTests
    {
        [Fact]
        public async Task Catalog_loads_objects_columns_keys_parameters_and_module_definitions()
        {
            using var server = new SqlServerCatalog();
            const string date = "2026-02-03 04:05:06";
            server.Insert("schemas", 1, "dbo");
            server.Insert("schemas", 2, "sales");
            server.Insert("types", 56, "int");
            server.Insert("types", 231, "nvarchar");
            // The object rows differ in their last value; the sysdiagrams row, which sets it, does
            // not appear in the catalog.
            server.Insert("objects", 1, 1, "Customers", "U", date, 0);
            server.Insert("objects", 2, 2, "Orders", "U", date, 0);
            server.Insert("objects", 3, 1, "usp_Find", "P", date, 0);
            server.Insert("objects", 4, 1, "sysdiagrams", "U", date, 1);
            server.Insert("columns", 1, 1, "Id", 56, 4, 10, 0, 0, 1);
            server.Insert("columns", 1, 2, "Name", 231, 100, 0, 0, 1, 0);
            server.Insert("columns", 2, 1, "CustomerId", 56, 4, 10, 0, 0, 0);
            server.Insert("default_constraints", 1, 2, "(N'?')");
            // The primary key flag on Customers.Id comes from these index rows.
            server.Insert("indexes", 1, 1, 1);
            server.Insert("index_columns", 1, 1, 1);
            server.Insert("foreign_keys", 9, "FK_Orders_Customers", 2, 1, "SET_NULL", "NO_ACTION");
            server.Insert("foreign_key_columns", 9, 1, 1);
            // The parameter row with ordinal 0 and no name is left out of the loaded parameters.
            server.Insert("parameters", 3, 0, "", 56, 4, 10, 0, 0, 0);
            server.Insert("parameters", 3, 1, "@Name", 231, 100, 0, 0, 0, 0);
            server.Insert("parameters", 3, 2, "@Found", 56, 4, 10, 0, 1, 0);
            server.Insert("sql_modules", 3, "CREATE PROCEDURE dbo.usp_Find AS SELECT 1;");

            var repository = new SchemaRepository();
            var catalog = await repository.LoadTier1CatalogAsync(server.Connection);

            // Objects come back sorted by bracketed full name, so the dbo procedure sits between
            // the two tables.
            Assert.Equal(new[] { "[dbo].[Customers]", "[dbo].[usp_Find]", "[sales].[Orders]" }, catalog.Select(o => o.FullName));
            var customers = catalog[0];
            // ModifyDate is parsed from the stored text.
            Assert.Equal(new DateTime(2026, 2, 3, 4, 5, 6), customers.ModifyDate);
            Assert.True(customers.Columns[0].IsPrimaryKey);
            Assert.False(customers.Columns[1].IsPrimaryKey);
            Assert.Equal("(N'?')", customers.Columns[1].DefaultDefinition);
            Assert.Equal("[Orders].[CustomerId] -> [Customers].[Id] SET_NULL",
                string.Join(",", customers.IncomingForeignKeys.Select(f => $"[{f.ParentTable}].[{f.ParentColumn}] -> [{f.ReferencedTable}].[{f.ReferencedColumn}] {f.DeleteAction}")));
            // One foreign key object is shared by the referenced and the referencing table, so a
            // change through one side shows on the other.
            Assert.Same(customers.IncomingForeignKeys[0], catalog[2].OutgoingForeignKeys[0]);
            var proc = catalog[1];
            Assert.Equal(DbObjectType.StoredProcedure, proc.ObjectType);
            Assert.Equal(new[] { "@Name", "@Found" }, proc.Parameters.Select(p => p.Name));
            Assert.True(proc.Parameters[1].IsOutput);

            // A procedure's definition comes from sql_modules. A table has no module, so its
            // definition is generated as CREATE TABLE.
            Assert.Equal("CREATE PROCEDURE dbo.usp_Find AS SELECT 1;", await repository.GetFullDefinitionAsync(server.Connection, proc));
            Assert.StartsWith("CREATE TABLE [dbo].[Customers]", await repository.GetFullDefinitionAsync(server.Connection, customers));
        }

        [Fact]
        public void Table_ddl_converts_byte_lengths_and_groups_multi_column_keys()
        {
            var table = new DatabaseObjectInfo { SchemaName = "sales", ObjectName = "Lines", ObjectType = DbObjectType.Table };
            table.Columns.Add(new ColumnInfo { Name = "OrderId", DataType = "int", IsPrimaryKey = true, IsIdentity = true });
            table.Columns.Add(new ColumnInfo { Name = "LineNo", DataType = "smallint", IsPrimaryKey = true });
            // MaxLength here is in bytes, so 80 for nvarchar becomes nvarchar(40), and -1 becomes
            // MAX.
            table.Columns.Add(new ColumnInfo { Name = "Note", DataType = "nvarchar", MaxLength = 80, IsNullable = true, DefaultDefinition = "(N'')" });
            table.Columns.Add(new ColumnInfo { Name = "Body", DataType = "varbinary", MaxLength = -1, IsNullable = true });
            table.Columns.Add(new ColumnInfo { Name = "Code", DataType = "char", MaxLength = 3 });
            table.Columns.Add(new ColumnInfo { Name = "Price", DataType = "decimal", Precision = 10, Scale = 2 });
            table.Columns.Add(new ColumnInfo { Name = "At", DataType = "datetimeoffset", Scale = 3 });
            // Two rows share one constraint name and become a single FOREIGN KEY over both
            // columns.
            foreach (var (parent, referenced) in new[] { ("OrderId", "Id"), ("Code", "Code") })
            {
                table.OutgoingForeignKeys.Add(new ForeignKeyInfo
                {
                    ConstraintName = "FK_Lines_Orders", ParentColumn = parent, ReferencedSchema = "sales", ReferencedTable = "Orders",
                    ReferencedColumn = referenced, DeleteAction = "CASCADE", UpdateAction = "SET_DEFAULT"
                });
            }

            var expected = string.Join(Environment.NewLine,
                "CREATE TABLE [sales].[Lines]",
                "(",
                "    [OrderId] int IDENTITY(1,1) NOT NULL,",
                "    [LineNo] smallint NOT NULL,",
                "    [Note] nvarchar(40) NULL DEFAULT (N''),",
                "    [Body] varbinary(MAX) NULL,",
                "    [Code] char(3) NOT NULL,",
                "    [Price] decimal(10, 2) NOT NULL,",
                "    [At] datetimeoffset(3) NOT NULL,",
                "    PRIMARY KEY ([OrderId], [LineNo]),",
                "    CONSTRAINT [FK_Lines_Orders] FOREIGN KEY ([OrderId], [Code]) REFERENCES [sales].[Orders] ([Id], [Code]) ON DELETE CASCADE ON UPDATE SET DEFAULT",
                ");");
            Assert.Equal(expected, DdlGenerator.GenerateCreateTableDdl(table));
        }

        [Fact]
        public void Exec_template_has_typed_placeholders_and_output_parameters()
        {
            // No schema is set, so dbo is used. With no parameters the template is one line ending
            // in a semicolon.
            var proc = new DatabaseObjectInfo { ObjectName = "usp_Save", ObjectType = DbObjectType.StoredProcedure };
            Assert.Equal("EXEC [dbo].[usp_Save];", DdlGenerator.GenerateExecTemplate(proc));

            foreach (var (name, type, output) in new[] { ("@Id", "bigint", false), ("@Flag", "bit", false), ("@Code", "varchar", false), ("@Name", "nvarchar", false), ("@At", "datetime", false), ("@NewId", "int", true) })
            {
                proc.Parameters.Add(new ParameterInfo { Name = name, DataType = type, IsOutput = output });
            }

            // Placeholders follow the type: 0 for numbers and bit, '' and N'' for strings, NULL
            // for datetime. An output parameter is assigned to itself with OUTPUT. Only the last
            // line ends with a semicolon.
            var expected = string.Join(Environment.NewLine,
                "EXEC [dbo].[usp_Save]",
                "    @Id = 0,",
                "    @Flag = 0,",
                "    @Code = '',",
                "    @Name = N'',",
                "    @At = NULL,",
                "    @NewId = @NewId OUTPUT;");
            Assert.Equal(expected, DdlGenerator.GenerateExecTemplate(proc));
        }
    }
}
