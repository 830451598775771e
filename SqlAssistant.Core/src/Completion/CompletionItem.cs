/*
 * The values that SqlCompletionEngine hands to the editor: one completion row, its kind (the editor
 * picks the row's icon by the kind's name), and a table named in the statement with its alias.
 */
namespace SqlAssistant.Core.Completion
{
    /// <summary>One row of the completion list.</summary>
    public sealed class CompletionItem
    {
        public string Label { get; set; } = string.Empty;
        public string InsertText { get; set; } = string.Empty;
        public CompletionKind Kind { get; set; }
        public string Detail { get; set; } = string.Empty;
    }

    public enum CompletionKind
    {
        Keyword,
        Table,
        View,
        Column,
        Procedure,
        Snippet,
        JoinCondition
    }

    /// <summary>A FROM/JOIN/UPDATE/INTO target as written in the statement.</summary>
    public sealed class TableReferenceInfo
    {
        public string SchemaName { get; set; } = "dbo";
        public string TableName { get; set; } = string.Empty;
        public string? Alias { get; set; }
    }
}
