/*
 * The library's example: fills the SQL Server stand-in with a small shop database, loads the
 * catalog through SchemaRepository, and prints what the library gives for one query.
 */
using System;
using System.Linq;
using SqlAssistant.Core.Completion;
using SqlAssistant.Core.Metadata;
using SqlAssistant.Stubs;

using var server = new SqlServerCatalog();
const string Date = "2026-01-01 00:00:00";
server.Insert("schemas", 1, "dbo");
foreach (var (id, name) in new[] { (56, "int"), (231, "nvarchar"), (106, "decimal"), (42, "datetime2") })
    server.Insert("types", id, name);

// Customers(Id, Name), Orders(Id, CustomerId -> Customers, Total, CreatedAt), a view and a procedure.
server.Insert("objects", 1, 1, "Customers", "U", Date, 0);
server.Insert("columns", 1, 1, "Id", 56, 4, 10, 0, 0, 1);
server.Insert("columns", 1, 2, "Name", 231, 200, 0, 0, 0, 0);
server.Insert("objects", 2, 1, "Orders", "U", Date, 0);
server.Insert("columns", 2, 1, "Id", 56, 4, 10, 0, 0, 1);
server.Insert("columns", 2, 2, "CustomerId", 56, 4, 10, 0, 0, 0);
server.Insert("columns", 2, 3, "Total", 106, 9, 18, 2, 1, 0);
server.Insert("columns", 2, 4, "CreatedAt", 42, 8, 27, 7, 0, 0);
server.Insert("default_constraints", 2, 4, "(sysdatetime())");
foreach (var table in new[] { 1, 2 })
{
    server.Insert("indexes", table, 1, 1);
    server.Insert("index_columns", table, 1, 1);
}
server.Insert("foreign_keys", 10, "FK_Orders_Customers", 2, 1, "CASCADE", "NO_ACTION");
server.Insert("foreign_key_columns", 10, 2, 1);
server.Insert("objects", 3, 1, "vBigOrders", "V", Date, 0);
server.Insert("columns", 3, 1, "Id", 56, 4, 10, 0, 0, 0);
server.Insert("sql_modules", 3, "CREATE VIEW dbo.vBigOrders AS SELECT Id FROM dbo.Orders WHERE Total > 1000;");
server.Insert("objects", 4, 1, "usp_CustomerOrders", "P", Date, 0);
server.Insert("parameters", 4, 1, "@CustomerId", 56, 4, 10, 0, 0, 0);
server.Insert("parameters", 4, 2, "@Name", 231, 200, 0, 0, 0, 0);
server.Insert("parameters", 4, 3, "@Count", 56, 4, 10, 0, 1, 0);
server.Insert("sql_modules", 4, "CREATE PROCEDURE dbo.usp_CustomerOrders @CustomerId int, @Name nvarchar(100), @Count int OUTPUT AS SELECT @Count = COUNT(*) FROM dbo.Orders WHERE CustomerId = @CustomerId;");

var repository = new SchemaRepository();
var catalog = await repository.LoadTier1CatalogAsync(server.Connection);
Console.WriteLine($"Catalog: {string.Join(", ", catalog.Select(o => $"{o.FullName} ({o.ObjectType})"))}");

void Show(string title, string sql, int caret)
{
    Console.WriteLine($"{Environment.NewLine}{title}: {sql.Insert(caret, "|")}");
    foreach (var item in SqlCompletionEngine.GetCompletions(sql, caret, catalog).Take(8))
        Console.WriteLine($"  {item.Kind,-13} {item.InsertText}");
}

Show("After FROM", "SELECT * FROM ", 14);
Show("After alias dot", "SELECT o. FROM dbo.Orders o", 9);
Show("After ON", "SELECT * FROM dbo.Orders o JOIN dbo.Customers c ON ", 51);

const string Query = "SELECT * FROM dbo.Orders o JOIN dbo.Customers c ON c.Id = o.CustomerId";
Console.WriteLine($"{Environment.NewLine}Expanded: {SqlCompletionEngine.ExpandWildcard(Query, 8, catalog)}");

foreach (var (sql, caret) in new[] { (Query, 20), ("EXEC dbo.usp_CustomerOrders", 12) })
{
    var (obj, start, length) = SqlCompletionEngine.FindObjectAtOffset(sql, caret, catalog);
    Console.WriteLine($"{Environment.NewLine}Object under caret: {sql.Substring(start, length)} -> {obj.FullName}");
    Console.WriteLine(await repository.GetFullDefinitionAsync(server.Connection, obj));
}

Console.WriteLine($"{Environment.NewLine}EXEC template:{Environment.NewLine}{SqlCompletionEngine.TryExpandExecAtLine("EXEC dbo.usp_CustomerOrders", catalog)}");
