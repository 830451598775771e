/*
 * Adds four export commands to a results grid's context menu, with one overload for
 * ContextMenuStrip and one for the older ContextMenu that build the same items. The caller passes
 * two callbacks that run only when an item is clicked, so each click reads the grid's selection
 * and data as they are at that moment, not when the menu was built. The IN and INSERT items put
 * text from GridExportHelper on the clipboard. The CSV and Excel items ask for a file name first
 * and then write the file. A named item left in the menu acts as a marker, so calling Attach again
 * on the same menu adds nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using SqlAssistant.Core.Export;

namespace SqlAssistant.SSMS.ResultsGrid
{
    public static class ResultsGridContextMenuHook
    {
        public static void Attach(ContextMenuStrip menu,
            Func<IEnumerable<object?>> getSelectedCellValues,
            Func<(IReadOnlyList<string> ColumnNames, IReadOnlyList<IReadOnlyList<object?>> Rows)> getGridData)
        {
            if (menu == null) throw new ArgumentNullException(nameof(menu));
            // The separator is the first item added and doubles as the marker, so a menu that has
            // it already holds all four items and is left unchanged.
            if (menu.Items.ContainsKey("SqlAssistantSeparator")) return;

            menu.Items.Add(new ToolStripSeparator { Name = "SqlAssistantSeparator" });

            var inItem = new ToolStripMenuItem("Copy as IN (...) Clause") { Name = "SqlAssistantCopyIn" };
            inItem.Click += (_, _) =>
            {
                var inClause = GridExportHelper.FormatAsInClause(getSelectedCellValues(), true, 10);
                // A null or empty result leaves the clipboard untouched, since Clipboard.SetText
                // rejects null and empty text.
                if (string.IsNullOrEmpty(inClause)) return;
                Clipboard.SetText(inClause);
            };
            menu.Items.Add(inItem);

            var insertItem = new ToolStripMenuItem("Script as INSERT Statements") { Name = "SqlAssistantScriptInsert" };
            insertItem.Click += (_, _) =>
            {
                var (columns, rows) = getGridData();
                // Every generated statement names the literal table TargetTable, not the table the
                // results came from.
                var sql = GridExportHelper.FormatAsInsertStatements("TargetTable", columns, rows);
                if (!string.IsNullOrEmpty(sql)) Clipboard.SetText(sql);
            };
            menu.Items.Add(insertItem);

            var csvItem = new ToolStripMenuItem("Export Result to CSV...") { Name = "SqlAssistantExportCsv" };
            csvItem.Click += (_, _) =>
            {
                // Grid data is read before the dialog opens, so it is read even when the user
                // cancels.
                var (columns, rows) = getGridData();
                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = "CSV Files (*.csv)|*.csv";
                    // The default name uses local time as year, month and day, an underscore, then
                    // 24-hour hours, minutes and seconds, so saves made in different seconds get
                    // distinct defaults.
                    saveDialog.FileName = $"QueryResult_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        var bytes = GridExportHelper.ExportToCsvUtf8Bom(columns, rows);
                        // Writes the whole byte array in one call, replacing any file already at
                        // that path.
                        System.IO.File.WriteAllBytes(saveDialog.FileName, bytes);
                    }
                }
            };
            menu.Items.Add(csvItem);

            var excelItem = new ToolStripMenuItem("Export Result to Excel (.xlsx)...") { Name = "SqlAssistantExportExcel" };
            excelItem.Click += (_, _) =>
            {
                var (columns, rows) = getGridData();
                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                    saveDialog.FileName = $"QueryResult_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        // One dictionary per grid row, keyed by column name, is the shape handed
                        // to MiniExcel.
                        var rowsDict = new List<Dictionary<string, object?>>(rows.Count);
                        foreach (var row in rows)
                        {
                            var dict = new Dictionary<string, object?>(columns.Count);
                            // Stops at the shorter of the header and the row, so a short row
                            // simply lacks keys for its missing cells and cells beyond the header
                            // are dropped.
                            for (var i = 0; i < columns.Count && i < row.Count; i++)
                            {
                                // A repeated column name gets a numeric suffix (Id, Id_2), so no
                                // column overwrites another.
                                var key = columns[i];
                                // The suffix keeps counting past names already taken: for columns
                                // Id, Id_2, Id, the third becomes Id_3 because Id and Id_2 are
                                // both in use.
                                for (var n = 2; dict.ContainsKey(key); n++) key = columns[i] + "_" + n;
                                // DBNull.Value is stored as a plain null.
                                dict[key] = row[i] is DBNull ? null : row[i];
                            }
                            rowsDict.Add(dict);
                        }
                        // overwriteFile is true because the save dialog has already handled the
                        // choice of an existing file.
                        MiniExcelLibs.MiniExcel.SaveAs(saveDialog.FileName, rowsDict, overwriteFile: true);
                    }
                }
            };
            menu.Items.Add(excelItem);
        }

        /// <summary>
        /// Same four items for a ContextMenu. Here the guard searches for the Copy-as-IN item by
        /// name, because the separator added below has no name.
        /// </summary>
        public static void Attach(ContextMenu menu,
            Func<IEnumerable<object?>> getSelectedCellValues,
            Func<(IReadOnlyList<string> ColumnNames, IReadOnlyList<IReadOnlyList<object?>> Rows)> getGridData)
        {
            if (menu == null) throw new ArgumentNullException(nameof(menu));
            foreach (MenuItem item in menu.MenuItems)
            {
                if (item.Name == "SqlAssistantCopyIn") return;
            }

            // A caption of "-" makes this MenuItem a separator.
            menu.MenuItems.Add(new MenuItem("-"));

            var inItem = new MenuItem("Copy as IN (...) Clause") { Name = "SqlAssistantCopyIn" };
            inItem.Click += (_, _) =>
            {
                var inClause = GridExportHelper.FormatAsInClause(getSelectedCellValues(), true, 10);
                if (string.IsNullOrEmpty(inClause)) return;
                Clipboard.SetText(inClause);
            };
            menu.MenuItems.Add(inItem);

            var insertItem = new MenuItem("Script as INSERT Statements") { Name = "SqlAssistantScriptInsert" };
            insertItem.Click += (_, _) =>
            {
                var (columns, rows) = getGridData();
                var sql = GridExportHelper.FormatAsInsertStatements("TargetTable", columns, rows);
                if (!string.IsNullOrEmpty(sql)) Clipboard.SetText(sql);
            };
            menu.MenuItems.Add(insertItem);

            var csvItem = new MenuItem("Export Result to CSV...") { Name = "SqlAssistantExportCsv" };
            csvItem.Click += (_, _) =>
            {
                var (columns, rows) = getGridData();
                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = "CSV Files (*.csv)|*.csv";
                    saveDialog.FileName = $"QueryResult_{DateTime.Now:yyyyMMdd_HHmmss}.csv";
                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        var bytes = GridExportHelper.ExportToCsvUtf8Bom(columns, rows);
                        System.IO.File.WriteAllBytes(saveDialog.FileName, bytes);
                    }
                }
            };
            menu.MenuItems.Add(csvItem);

            var excelItem = new MenuItem("Export Result to Excel (.xlsx)...") { Name = "SqlAssistantExportExcel" };
            excelItem.Click += (_, _) =>
            {
                var (columns, rows) = getGridData();
                using (var saveDialog = new SaveFileDialog())
                {
                    saveDialog.Filter = "Excel Workbook (*.xlsx)|*.xlsx";
                    saveDialog.FileName = $"QueryResult_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
                    if (saveDialog.ShowDialog() == DialogResult.OK)
                    {
                        var rowsDict = new List<Dictionary<string, object?>>(rows.Count);
                        foreach (var row in rows)
                        {
                            var dict = new Dictionary<string, object?>(columns.Count);
                            for (var i = 0; i < columns.Count && i < row.Count; i++)
                            {
                                var key = columns[i];
                                // Same name suffixing as the ContextMenuStrip overload.
                                for (var n = 2; dict.ContainsKey(key); n++) key = columns[i] + "_" + n;
                                dict[key] = row[i] is DBNull ? null : row[i];
                            }
                            rowsDict.Add(dict);
                        }
                        // Overwrites the chosen file with one sheet built from the row
                        // dictionaries.
                        MiniExcelLibs.MiniExcel.SaveAs(saveDialog.FileName, rowsDict, overwriteFile: true);
                    }
                }
            };
            menu.MenuItems.Add(excelItem);
        }
    }
}
