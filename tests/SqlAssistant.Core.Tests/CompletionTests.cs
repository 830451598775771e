/*
 * Drives the completion engine against a small in-memory catalog and checks the insert texts it
 * offers for each caret context: after FROM/JOIN, after an alias dot, after ON and after EXEC.
 * Most tests put the caret at the end of the text through Inserts. The others pass explicit
 * offsets to test star expansion, the object-under-caret lookup and EXEC templates. One test
 * builds its catalog through the schema repository from a stub server, so the engine is also
 * checked on loaded data.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using SqlAssistant.Core.Completion;
using SqlAssistant.Core.Metadata;
using SqlAssistant.Core.Models;
using SqlAssistant.Stubs;
using Xunit;

namespace SqlAssistant.Core.Tests
{
    public class CompletionTests
    {
        /// <summary>
        /// Built once and shared by every test, so tests must only read it.
        /// </summary>
        private static readonly IReadOnlyList<DatabaseObjectInfo> Catalog = BuildCatalog();

        /// <summary>
        /// Every column gets type int, and no schema is set, so these tables show up under dbo in
        /// the expected texts.
        /// </summary>
        private static DatabaseObjectInfo Table(string name, params (string Name, bool Key)[] columns)
        {
            var table = new DatabaseObjectInfo { ObjectName = name, ObjectType = DbObjectType.Table };
            table.Columns.AddRange(columns.Select(c => new ColumnInfo { Name = c.Name, DataType = "int", IsPrimaryKey = c.Key }));
            return table;
        }

        private static IReadOnlyList<DatabaseObjectInfo> BuildCatalog()
        {
            var customers = Table("Customers", ("Id", true), ("Name", false));
            var orders = Table("Orders", ("Id", true), ("CustomerId", false), ("Total", false));
            var payments = Table("Payments", ("PaymentId", true), ("CustomerId", false));
            // The same foreign key object goes on both tables, the way the repository links them.
            var fk = new ForeignKeyInfo { ConstraintName = "FK_Orders_Customers", ParentTable = "Orders", ParentColumn = "CustomerId", ReferencedTable = "Customers", ReferencedColumn = "Id" };
            orders.OutgoingForeignKeys.Add(fk);
            customers.IncomingForeignKeys.Add(fk);
            var proc = new DatabaseObjectInfo { SchemaName = "sales", ObjectName = "usp_Orders", ObjectType = DbObjectType.StoredProcedure };
            proc.Parameters.Add(new ParameterInfo { Name = "@CustomerId", DataType = "int" });
            return new[] { customers, orders, payments, proc };
        }

        private static List<string> Inserts(string sql) =>
            SqlCompletionEngine.GetCompletions(sql, sql.Length, Catalog).Select(i => i.InsertText).ToList();

        [Fact]
        public void After_from_schemas_come_first_then_tables_with_free_aliases()
        {
            // Schemas come before tables. Customers gets C2 because c and C are both taken, so
            // alias matching ignores case. The procedure is not offered after JOIN.
            Assert.Equal(new[] { "[dbo]", "[sales]", "[dbo].[Customers] C2", "[dbo].[Orders] O", "[dbo].[Payments] P" },
                Inserts("SELECT * FROM Customers c JOIN Customers C JOIN "));
            // Once the schema is typed, only matching tables in that schema are offered, without
            // the schema prefix.
            Assert.Equal(new[] { "[Orders] O" }, Inserts("SELECT * FROM dbo.Ord"));
        }

        [Fact]
        public void After_an_alias_dot_only_that_tables_columns_are_offered()
        {
            // Offset 10 is just after "o.T". The alias is resolved from the FROM clause after the
            // caret, and the prefix T leaves only Total.
            var items = SqlCompletionEngine.GetCompletions("SELECT o.T FROM Orders o JOIN Customers c ON 1 = 1", 10, Catalog);
            var item = Assert.Single(items);
            Assert.Equal(("[Total]", CompletionKind.Column), (item.InsertText, item.Kind));
        }

        [Fact]
        public async Task An_alias_dot_gets_the_columns_of_a_table_named_on_the_next_line()
        {
            // Each Insert adds a row to the stub server's catalog table of that name, and the
            // repository reads these rows as it would from SQL Server.
            using var server = new SqlServerCatalog();
            server.Insert("schemas", 1, "sales");
            server.Insert("types", 56, "int");
            server.Insert("objects", 1, 1, "Products", "U", "2026-01-01 00:00:00", 0);
            server.Insert("columns", 1, 1, "ProductId", 56, 4, 10, 0, 0, 1);
            server.Insert("columns", 1, 2, "Price", 56, 4, 10, 0, 0, 0);
            var catalog = await new SchemaRepository().LoadTier1CatalogAsync(server.Connection);

            // Offset 20 is just after "pr." on the second line, and the alias is declared on the
            // line after it. Columns come back in column order, not sorted.
            var items = SqlCompletionEngine.GetCompletions("SELECT 1;\nSELECT pr.\nFROM sales.Products pr", 20, catalog);
            Assert.Equal(new[] { "[ProductId]", "[Price]" }, items.Select(i => i.InsertText));
        }

        [Fact]
        public void After_on_join_conditions_come_from_keys_and_matching_names()
        {
            // Offset 43 is the end of the text. The foreign key condition comes first, and its
            // Detail names the constraint.
            var items = SqlCompletionEngine.GetCompletions("SELECT * FROM Orders o JOIN Customers c ON ", 43, Catalog)
                .Where(i => i.Kind == CompletionKind.JoinCondition).ToList();
            Assert.Equal(("o.[CustomerId] = c.[Id]", "FK FK_Orders_Customers"), (items[0].InsertText, items[0].Detail));

            // Orders and Payments have no key between them; this pair comes only from the shared
            // column name.
            Assert.Contains("o.[CustomerId] = p.[CustomerId]", Inserts("SELECT * FROM Orders o JOIN Payments p ON "));
            Assert.Contains("p.[CustomerId] = c.[Id]", Inserts("SELECT * FROM Payments p JOIN Customers c ON "));
            // After "=", the columns of every alias are listed, qualified, in the order the tables
            // appear in FROM.
            Assert.Equal(new[] { "c.[Id]", "c.[Name]", "o.[Id]", "o.[CustomerId]", "o.[Total]" }, Inserts("SELECT * FROM Customers c JOIN Orders o ON o.Id = "));
        }

        [Fact]
        public void After_exec_only_procedures_are_offered()
        {
            // Both schemas are listed, but the only object offered is the procedure.
            Assert.Equal(new[] { "[dbo]", "[sales]", "[sales].[usp_Orders]" }, Inserts("EXEC "));
        }

        [Fact]
        public void Select_star_expands_to_qualified_columns_of_the_statement_at_the_caret()
        {
            // Offset 17 falls on the star of the second statement. The star becomes every column
            // of every table in that statement, qualified by alias and in join order, and the
            // other statements stay as they are.
            const string sql = "SELECT 1; SELECT * FROM Orders o JOIN Customers c ON c.Id = o.CustomerId; SELECT * FROM Payments";
            Assert.Equal("SELECT 1; SELECT o.[Id], o.[CustomerId], o.[Total], c.[Id], c.[Name] FROM Orders o JOIN Customers c ON c.Id = o.CustomerId; SELECT * FROM Payments",
                SqlCompletionEngine.ExpandWildcard(sql, 17, Catalog));
            // Offset 28 falls on the star of the second line. Statements on separate lines count
            // apart even without semicolons, and a lone table without an alias gives unqualified
            // columns.
            Assert.Equal("SELECT * FROM Orders\nSELECT [PaymentId], [CustomerId] FROM Payments", SqlCompletionEngine.ExpandWildcard("SELECT * FROM Orders\nSELECT * FROM Payments", 28, Catalog));
            Assert.Equal("SELECT TOP (5) [PaymentId], [CustomerId] FROM Payments", SqlCompletionEngine.ExpandWildcard("SELECT TOP (5) * FROM Payments", 15, Catalog));
            // Without an alias, the table name is used as the qualifier, and the hint list after
            // it is not mistaken for an alias.
            Assert.Equal("SELECT Payments.[PaymentId], Payments.[CustomerId], c.[Id], c.[Name] FROM Payments WITH (NOLOCK) JOIN Customers c ON 1 = 1",
                SqlCompletionEngine.ExpandWildcard("SELECT * FROM Payments WITH (NOLOCK) JOIN Customers c ON 1 = 1", 7, Catalog));
            // A star over an unknown table gives null, so callers must check before replacing
            // text.
            Assert.Null(SqlCompletionEngine.ExpandWildcard("SELECT * FROM Unknown", 8, Catalog));
        }

        [Fact]
        public void Object_under_caret_resolves_qualified_and_bracketed_names()
        {
            const string sql = "SELECT * FROM [dbo].[Orders] WHERE 1 = 1";
            // Offset 28 is right after "[Orders]". The span covers the whole bracketed, qualified
            // name from offset 14.
            var (obj, start, length) = SqlCompletionEngine.FindObjectAtOffset(sql, 28, Catalog);
            Assert.Equal(("Orders", 14, 14), (obj.ObjectName, start, length));
            // Orders exists only in dbo, so a sales qualifier finds nothing.
            Assert.Null(SqlCompletionEngine.FindObjectAtOffset("SELECT x FROM sales.Orders", 22, Catalog).Object);
        }

        [Fact]
        public void Bare_exec_line_becomes_an_indented_call_template()
        {
            var nl = System.Environment.NewLine;
            // Case and indent are kept from the line, the schema comes from the catalog, and each
            // parameter line is indented four more spaces with a typed placeholder.
            Assert.Equal($"  EXEC [sales].[usp_Orders]{nl}      @CustomerId = 0;", SqlCompletionEngine.TryExpandExecAtLine("  exec usp_Orders ", Catalog));
            Assert.Null(SqlCompletionEngine.TryExpandExecAtLine("EXEC usp_Orders @CustomerId = 1", Catalog));
            // A dbo-qualified name, though the procedure lives in sales, also gives null.
            Assert.Null(SqlCompletionEngine.TryExpandExecAtLine("EXEC dbo.usp_Orders", Catalog));
        }
    }
}
