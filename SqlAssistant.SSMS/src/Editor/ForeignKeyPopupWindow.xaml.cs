using System.Linq;
using System.Windows;
using SqlAssistant.Core.Models;

namespace SqlAssistant.SSMS.Editor
{
    public partial class ForeignKeyPopupWindow : Window
    {
        /// <summary>
        /// Each side gets its own row list, built once when the window is created.
        /// </summary>
        public ForeignKeyPopupWindow(DatabaseObjectInfo table)
        {
            InitializeComponent();
            HeaderText.Text = $"Foreign Key References for {table.FullName}";

            OutgoingListView.ItemsSource = table.OutgoingForeignKeys.Select(fk => new ForeignKeyRow(fk)).ToList();
            IncomingListView.ItemsSource = table.IncomingForeignKeys.Select(fk => new ForeignKeyRow(fk)).ToList();
        }

        private void OnCopyJoinClick(object sender, RoutedEventArgs e)
        {
            // The outgoing selection wins when both lists have one, since each list keeps its
            // selection on its own.
            var selected = (OutgoingListView.SelectedItem ?? IncomingListView.SelectedItem) as ForeignKeyRow;
            if (selected == null) return;

            var fk = selected.Fk;
            // The ON clause names the bare tables without schema, so it only resolves when those
            // names are usable as aliases in the query. An outgoing key joins the referenced
            // table; an incoming one joins the referencing table, since this table is the
            // referenced one.
            var joinClause = OutgoingListView.SelectedItem != null
                ? $"INNER JOIN [{fk.ReferencedSchema}].[{fk.ReferencedTable}] ON [{fk.ReferencedTable}].[{fk.ReferencedColumn}] = [{fk.ParentTable}].[{fk.ParentColumn}]"
                : $"INNER JOIN [{fk.ParentSchema}].[{fk.ParentTable}] ON [{fk.ParentTable}].[{fk.ParentColumn}] = [{fk.ReferencedTable}].[{fk.ReferencedColumn}]";
            Clipboard.SetText(joinClause);
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Flattens a foreign key into the properties bound by the two grid views.
        /// </summary>
        private sealed class ForeignKeyRow
        {
            public ForeignKeyRow(ForeignKeyInfo fk)
            {
                Fk = fk;
            }

            public ForeignKeyInfo Fk { get; }
            public string ParentColumn => Fk.ParentColumn;
            public string ReferencedColumn => Fk.ReferencedColumn;
            public string DeleteAction => Fk.DeleteAction;
            public string TargetDisplay => $"[{Fk.ReferencedSchema}].[{Fk.ReferencedTable}]";
            public string SourceDisplay => $"[{Fk.ParentSchema}].[{Fk.ParentTable}]";
        }
    }
}
