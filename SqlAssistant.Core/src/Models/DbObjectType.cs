/*
 * The kinds of catalog object that SchemaRepository loads: MapObjectType turns the sys.objects type
 * codes into these, and SqlCompletionEngine.ToKind turns them into completion kinds.
 */
namespace SqlAssistant.Core.Models
{
    public enum DbObjectType
    {
        Table,
        View,
        StoredProcedure,
        Function
    }
}
