/*
 * Builds a WPF bar for a query editor view that shows the active server and database, a
 * code-analysis issue count, toolbar actions and a tab-session save badge. The connection is read
 * from SsmsHostAdapter on a two-second timer and on focus, then passed to UpdateServerContext,
 * which colours the label through ServerColorRule matching. Each buffer edit re-runs
 * SqlCodeAnalyzer and caches the issues for the issues popup and the quick fixes. Toolbar handlers
 * read the caret, the selection or the whole snapshot, call the Core formatting, completion and
 * refactoring helpers, and write the result back in one text edit. Server and database from the
 * last refresh tag entries in a per-instance query history, and Dispose records the final text
 * before unhooking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using SqlAssistant.Core.Analysis;
using SqlAssistant.Core.Completion;
using SqlAssistant.Core.Formatting;
using SqlAssistant.Core.History;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Parsing;
using SqlAssistant.Core.Refactoring;
using SqlAssistant.Core.Settings;

namespace SqlAssistant.SSMS.Editor
{
    /// <summary>
    /// WPF strip above the SSMS query editor: connection label (server colors),
    /// Code Analysis issue badge, toolbar, and tab session save indicator.
    /// </summary>
    internal sealed class ServerBannerMargin : Border, IWpfTextViewMargin
    {
        /// <summary>
        /// Static brushes shared by every banner instance. This one colours the default label, the
        /// not-connected and unmatched-server labels, and the "not saved" badge.
        /// </summary>
        private static readonly SolidColorBrush DisconnectedAccentBrush = new SolidColorBrush(Color.FromRgb(0x57, 0x60, 0x6a));
        private static readonly SolidColorBrush BarBackgroundBrush = Brushes.White;
        private static readonly SolidColorBrush BarBorderBrush = new SolidColorBrush(Color.FromRgb(0xd0, 0xd7, 0xde));
        private static readonly SolidColorBrush OutlineTextBrush = new SolidColorBrush(Color.FromRgb(0x24, 0x29, 0x2f));
        /// <summary>
        /// Also used as the text colour of the "Save failed" session badge.
        /// </summary>
        private static readonly SolidColorBrush IssueAlertBackgroundBrush = new SolidColorBrush(Color.FromRgb(0xc6, 0x28, 0x28));
        private static readonly SolidColorBrush IssueAlertBorderBrush = new SolidColorBrush(Color.FromRgb(0xb7, 0x1c, 0x1c));

        /// <summary>
        /// Fallback colour rules, used only when the settings parse to no rules at all. The
        /// catch-all "*" entry is listed last, after the specific patterns.
        /// </summary>
        private static readonly IReadOnlyList<ServerColorRule> DefaultRules =
            new[]
            {
                new ServerColorRule { Pattern = "*prod*", HexColor = "#C62828", Label = "PRODUCTION" },
                new ServerColorRule { Pattern = "*uat*", HexColor = "#EF6C00", Label = "UAT / STAGING" },
                new ServerColorRule { Pattern = "*staging*", HexColor = "#EF6C00", Label = "STAGING" },
                new ServerColorRule { Pattern = "*", HexColor = "#2E7D32", Label = "DEV / LOCAL" }
            };

        private readonly IWpfTextView _textView;
        private readonly ITextDocumentFactoryService _documentFactory;
        private readonly TextBlock _label;
        private readonly Button _issuesButton;
        private readonly TextBlock _sessionBadge;
        private readonly DispatcherTimer _refreshTimer;
        /// <summary>
        /// Each banner instance owns its own store. Format, To SP and Dispose add entries to it,
        /// and the History window searches and clears it.
        /// </summary>
        private readonly QueryHistoryStore _historyStore = new QueryHistoryStore(null, 200);
        private bool _disposed;

        /// <summary>
        /// Issues from the most recent RefreshCodeAnalysis run. It starts as an empty array rather
        /// than null, so Count can always be read. ShowIssuesPopup and ApplyQuickFixes read this
        /// cached list instead of re-analysing.
        /// </summary>
        private IReadOnlyList<SqlCodeIssue> _currentIssues = Array.Empty<SqlCodeIssue>();
        /// <summary>
        /// Server and database last passed to UpdateServerContext, with null stored as empty. Every
        /// history entry this banner adds is tagged with them.
        /// </summary>
        private string _currentServer = string.Empty;
        private string _currentDatabase = string.Empty;

        /// <summary>
        /// documentFactory is optional. Without it, the path callback registered with
        /// TabSessionManager always returns null.
        /// </summary>
        public ServerBannerMargin(IWpfTextView textView, ITextDocumentFactoryService documentFactory = null)
        {
            _textView = textView;
            _documentFactory = documentFactory;

            Height = 28;
            Background = BarBackgroundBrush;
            BorderBrush = BarBorderBrush;
            BorderThickness = new Thickness(0, 0, 0, 1);
            Padding = new Thickness(8, 2, 8, 2);

            // The toolbar is added before the label. With LastChildFill, the label, as the last
            // child, takes the space left over on the left.
            var panel = new DockPanel { LastChildFill = true };

            // Right side: Toolbar buttons
            var toolbarPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            DockPanel.SetDock(toolbarPanel, Dock.Right);

            // Only the issues button is kept in a field, because RefreshCodeAnalysis rewrites its
            // caption, colours and visibility. The other buttons never change after creation.
            _issuesButton = CreateToolbarButton("✓ 0 issues", (_, _) => ShowIssuesPopup());
            var definitionButton = CreateToolbarButton("Def (F12)", (_, _) => ShowDefinitionAtCaret());
            var foreignKeysButton = CreateToolbarButton("FKs", (_, _) => OpenForeignKeys());
            var diagramButton = CreateToolbarButton("Diagram", (_, _) => OpenRelationDiagram());
            var renameButton = CreateToolbarButton("Rename", (_, _) => SmartRenameAtCaret());
            var expandButton = CreateToolbarButton("Expand *", (_, _) => ExpandWildcard());
            var encapsulateButton = CreateToolbarButton("To SP", (_, _) => EncapsulateAsSp());
            var historyButton = CreateToolbarButton("History", (_, _) => ShowHistoryPopup());
            var formatButton = CreateToolbarButton("Format SQL", (_, _) => FormatDocument());
            var settingsButton = CreateToolbarButton("⚙ Settings", (_, _) => OpenSettings());

            // This initial text matches the "not saved" branch of UpdateSessionBadge. The
            // UpdateSessionBadge call further down replaces it according to the settings and the
            // save state.
            _sessionBadge = new TextBlock
            {
                Text = "💾 Not saved yet",
                FontSize = 10.5,
                Foreground = DisconnectedAccentBrush,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(8, 0, 0, 0)
            };

            toolbarPanel.Children.Add(_issuesButton);
            toolbarPanel.Children.Add(definitionButton);
            toolbarPanel.Children.Add(foreignKeysButton);
            toolbarPanel.Children.Add(diagramButton);
            toolbarPanel.Children.Add(renameButton);
            toolbarPanel.Children.Add(expandButton);
            toolbarPanel.Children.Add(encapsulateButton);
            toolbarPanel.Children.Add(historyButton);
            toolbarPanel.Children.Add(formatButton);
            toolbarPanel.Children.Add(settingsButton);
            toolbarPanel.Children.Add(_sessionBadge);

            panel.Children.Add(toolbarPanel);

            // Left side: Server / Database label
            _label = new TextBlock
            {
                Foreground = DisconnectedAccentBrush,
                FontSize = 11.5,
                FontWeight = FontWeights.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            panel.Children.Add(_label);

            Child = panel;

            // These first refreshes touch _label, _issuesButton and, through UpdateSessionBadge,
            // _sessionBadge. They therefore run only after the whole visual tree exists. Neither
            // method uses _refreshTimer, which is still unset at this point.
            RefreshFromSsms();
            RefreshCodeAnalysis();

            // A focus change re-reads the connection and re-runs analysis. A buffer change re-runs
            // analysis only.
            _textView.GotAggregateFocus += OnGotAggregateFocus;
            _textView.TextBuffer.Changed += OnTextBufferChanged;

            // Polls every 2 seconds at Background priority, so a connection change in the host
            // reaches the label without a focus change. A tick calls only RefreshFromSsms, which
            // also updates the badge and the grid hooks, but not the analysis.
            _refreshTimer = new DispatcherTimer(DispatcherPriority.Background)
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            _refreshTimer.Tick += (_, _) => RefreshFromSsms();
            _refreshTimer.Start();

            // Every instance subscribes to this static event. Dispose removes the handler.
            TabSessionManager.SessionStatusChanged += OnSessionStatusChanged;
            UpdateSessionBadge();

            // Hosting can only be checked once the element has a PresentationSource, which is why
            // this waits for Loaded. In a results or messages pane the banner collapses and the
            // view is unregistered again, undoing the registration made at the end of the
            // constructor. The poll and the focus refresh stop there too, since UpdateServerContext
            // would make the banner visible again.
            Loaded += (_, _) => {
                if (IsHostedInResultsOrMessagesPane()) {
                    Visibility = Visibility.Collapsed;
                    TabSessionManager.UnregisterView(_textView);
                    _refreshTimer.Stop();
                    _textView.GotAggregateFocus -= OnGotAggregateFocus;
                }
            };

            // The lambda is handed to TabSessionManager to call later. It yields the file path
            // when the factory can resolve a text document for this buffer, and null otherwise.
            TabSessionManager.RegisterView(_textView, () => {
                if (_documentFactory != null && _documentFactory.TryGetTextDocument(_textView.TextBuffer, out var doc)) {
                    return doc.FilePath;
                }
                return null;
            });
        }

        /// <summary>
        /// Gives every toolbar button the same size, colours and hand cursor, and attaches the
        /// click handler. The constructor's lambdas ignore both sender and event args.
        /// </summary>
        private static Button CreateToolbarButton(string text, RoutedEventHandler onClick)
        {
            var button = new Button
            {
                Content = text,
                FontSize = 11d,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(6, 0, 0, 0),
                Background = Brushes.White,
                Foreground = OutlineTextBrush,
                BorderBrush = BarBorderBrush,
                BorderThickness = new Thickness(1d),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center
            };
            button.Click += onClick;
            return button;
        }

        private void OnGotAggregateFocus(object sender, EventArgs e)
        {
            RefreshFromSsms();
            RefreshCodeAnalysis();
        }

        /// <summary>
        /// Every change re-analyses the full buffer text. No delay or batching is applied.
        /// </summary>
        private void OnTextBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            RefreshCodeAnalysis();
        }

        /// <summary>
        /// Returns at once after Dispose, so a late timer tick or focus event touches nothing.
        /// Otherwise it refreshes the badge and pushes the active connection into the label. It
        /// calls GetCachedCatalogOrTriggerLoad, discarding the result, only when a server name is
        /// present.
        /// </summary>
        private void RefreshFromSsms()
        {
            if (_disposed) {
                return;
            }

            UpdateSessionBadge();

            var (server, database) = SsmsHostAdapter.TryGetActiveConnectionInfo();
            UpdateServerContext(server, database);

            if (!string.IsNullOrWhiteSpace(server)) {
                SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            }

            // Runs on every refresh, timer ticks included, whether or not a server is connected.
            SsmsHostAdapter.AttachResultsGridHooks();
        }

        /// <summary>
        /// When analysis is disabled in settings, the button is hidden and the method returns
        /// before _currentIssues is reassigned.
        /// </summary>
        private void RefreshCodeAnalysis()
        {
            if (_disposed) {
                return;
            }

            var settings = SettingsStore.Current;
            if (!settings.EnableCodeAnalysis) {
                _issuesButton.Visibility = Visibility.Collapsed;
                return;
            }

            _issuesButton.Visibility = Visibility.Visible;
            string sql = _textView.TextSnapshot.GetText();
            // The whole snapshot is analysed on each call, not just the changed lines.
            _currentIssues = SqlCodeAnalyzer.Analyze(sql);

            if (_currentIssues.Count == 0) {
                _issuesButton.Content = "✓ 0 issues";
                _issuesButton.Background = Brushes.White;
                _issuesButton.Foreground = OutlineTextBrush;
                _issuesButton.BorderBrush = BarBorderBrush;
            } else {
                // One issue gives "⚠ 1 issue" and three give "⚠ 3 issues". The alert brushes
                // replace the neutral ones used for zero issues.
                _issuesButton.Content = string.Format("⚠ {0} issue{1}", _currentIssues.Count, _currentIssues.Count == 1 ? "" : "s");
                _issuesButton.Background = IssueAlertBackgroundBrush;
                _issuesButton.Foreground = Brushes.White;
                _issuesButton.BorderBrush = IssueAlertBorderBrush;
            }
        }

        /// <summary>
        /// Refreshes only when the dialog returns true, so new colour rules, banner fill, analysis
        /// and badge settings show at once. A cancelled dialog triggers no refresh.
        /// </summary>
        private void OpenSettings()
        {
            var window = new SettingsWindow();
            if (window.ShowDialog() == true) {
                RefreshFromSsms();
                RefreshCodeAnalysis();
            }
        }

        /// <summary>
        /// Builds a context menu of results-grid actions and opens it below the clicked button. A
        /// sender that is not a Button is ignored. Each item calls straight into SsmsHostAdapter,
        /// and a separator splits the copy items from the script and export items.
        /// </summary>
        private static void OpenResultsActionsMenu(object sender, RoutedEventArgs e)
        {
            if (!(sender is Button button)) {
                return;
            }

            var menu = new ContextMenu();

            var copyInMenuItem = new MenuItem { Header = "Copy as IN (...) Clause" };
            copyInMenuItem.Click += (_, _) => SsmsHostAdapter.CopySelectedAsIn();

            var copyWhereInMenuItem = new MenuItem { Header = "Copy as WHERE IN (...) Clause" };
            copyWhereInMenuItem.Click += (_, _) => SsmsHostAdapter.CopySelectedAsWhereIn();

            var scriptInsertMenuItem = new MenuItem { Header = "Script as INSERT Statements" };
            scriptInsertMenuItem.Click += (_, _) => SsmsHostAdapter.ScriptGridAsInsert();

            var exportCsvMenuItem = new MenuItem { Header = "Export Result to CSV..." };
            exportCsvMenuItem.Click += (_, _) => SsmsHostAdapter.ExportGridToCsv();

            var exportExcelMenuItem = new MenuItem { Header = "Export Result to Excel (.xlsx)..." };
            exportExcelMenuItem.Click += (_, _) => SsmsHostAdapter.ExportGridToExcel();

            menu.Items.Add(copyInMenuItem);
            menu.Items.Add(copyWhereInMenuItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(scriptInsertMenuItem);
            menu.Items.Add(exportCsvMenuItem);
            menu.Items.Add(exportExcelMenuItem);

            menu.PlacementTarget = button;
            // Placement Bottom anchors the menu under PlacementTarget instead of at the mouse
            // position.
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            menu.IsOpen = true;
        }

        /// <summary>
        /// Reformats the selection, or the statement at the caret when nothing is selected,
        /// replacing it in the text buffer.
        /// </summary>
        private void FormatDocument()
        {
            if (_disposed) {
                return;
            }

            // The offsets below index into this snapshot text, and the edit later replaces the
            // same range in the buffer.
            string fullSql = _textView.TextSnapshot.GetText();
            if (string.IsNullOrWhiteSpace(fullSql)) {
                return;
            }

            string textToFormat;
            int replaceStart;
            int replaceLength;

            var selection = _textView.Selection;
            if (!selection.IsEmpty) {
                replaceStart = selection.Start.Position.Position;
                int replaceEnd = selection.End.Position.Position;
                // Math.Max keeps the length from going negative, so Substring always gets zero or
                // more.
                replaceLength = Math.Max(0, replaceEnd - replaceStart);
                textToFormat = fullSql.Substring(replaceStart, replaceLength);
            } else {
                int caretBufferPosition = _textView.Caret.Position.BufferPosition.Position;
                // With no selection, only the statement around the caret is formatted. A null or
                // blank statement leaves the buffer alone.
                StatementSpan statement = SqlStatementLocator.GetStatementAtOffset(fullSql, caretBufferPosition, false);
                if (statement == null || string.IsNullOrWhiteSpace(statement.Text)) {
                    return;
                }

                replaceStart = statement.StartOffset;
                replaceLength = statement.Length;
                textToFormat = statement.Text;
            }

            if (string.IsNullOrWhiteSpace(textToFormat)) {
                return;
            }

            // Save to query history store
            _historyStore.Add(textToFormat, _currentServer, _currentDatabase);

            // The history entry above keeps the text as it was before formatting. It is stored
            // even when the formatter then fails or changes nothing.
            var settings = SettingsStore.Current;
            SqlFormatResult result = SqlFormatter.Format(textToFormat, settings.ToFormatOptions());
            // Trailing line breaks are trimmed so the replaced span gains no extra blank line. For
            // example, if "SELECT 1" comes back as "SELECT 1" plus a line break, it trims to an
            // equal string and no edit is made.
            string formatted = result.FormattedSql.TrimEnd('\r', '\n');

            // A failed format, a blank result or unchanged text all return before an edit is
            // created, so nothing lands on the undo stack.
            if (!result.Success || string.IsNullOrWhiteSpace(formatted) || string.Equals(formatted, textToFormat, StringComparison.Ordinal)) {
                return;
            }

            // Only the chosen span is replaced, so text outside the selection or statement keeps
            // its content.
            using (var edit = _textView.TextBuffer.CreateEdit()) {
                edit.Replace(replaceStart, replaceLength, formatted);
                edit.Apply();
            }
        }

        /// <summary>
        /// Expands the SELECT * at caret into explicit columns.
        /// </summary>
        private void ExpandWildcard()
        {
            if (_disposed) {
                return;
            }

            // Expansion needs schema data. An empty catalog shows the last catalog error if there
            // is one, otherwise a loading or not-connected hint.
            IReadOnlyList<DatabaseObjectInfo> catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            if (catalog.Count == 0) {
                string catalogError = SsmsHostAdapter.GetLastCatalogError();
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(catalogError)
                        ? "Schema catalog is still loading or not connected. Connect to a database first."
                        : "Schema catalog failed to load:\n" + catalogError,
                    "SQL Assistant");
                return;
            }

            var textSnapshot = _textView.TextSnapshot;
            string currentSql = textSnapshot.GetText();
            int caretBufferPosition = _textView.Caret.Position.BufferPosition.Position;

            // Expansion takes and returns the whole text. A null, empty or identical result means
            // no SELECT * at the caret could be expanded.
            string updatedSql = SqlCompletionEngine.ExpandWildcard(currentSql, caretBufferPosition, catalog);
            if (string.IsNullOrEmpty(updatedSql) || string.Equals(updatedSql, currentSql, StringComparison.Ordinal)) {
                MessageBox.Show("No expandable SELECT * found for tables in the current database.", "SQL Assistant");
                return;
            }

            var settings = SettingsStore.Current;
            // The whole expanded script is reformatted. If formatting fails, the raw expansion is
            // written instead, so the expansion is still applied.
            SqlFormatResult result = SqlFormatter.Format(updatedSql, settings.ToFormatOptions());
            string formattedSql = result.Success ? result.FormattedSql : updatedSql;

            using (var edit = _textView.TextBuffer.CreateEdit()) {
                // Replaces the full buffer, using the length of the snapshot the text was read
                // from.
                edit.Replace(0, textSnapshot.Length, formattedSql);
                edit.Apply();
            }
        }

        /// <summary>
        /// Converts the selection or the whole document into a stored procedure.
        /// </summary>
        private void EncapsulateAsSp()
        {
            if (_disposed) {
                return;
            }

            var snapshot = _textView.TextSnapshot;
            // With a selection only the stream selection text is wrapped; with none, the whole
            // document is.
            string srcSql = _textView.Selection.IsEmpty ? snapshot.GetText() : _textView.Selection.StreamSelectionSpan.GetText();

            if (string.IsNullOrWhiteSpace(srcSql)) {
                return;
            }

            // Save to query history
            _historyStore.Add(srcSql, _currentServer, _currentDatabase);

            // Procedure name and schema are fixed here rather than asked for.
            string encapsulated = SqlRefactorings.EncapsulateAsStoredProcedure(srcSql, "usp_NewProcedure", "dbo");

            using (var edit = _textView.TextBuffer.CreateEdit()) {
                // Selection.IsEmpty is read again and mirrors the choice that produced srcSql.
                // Either the whole snapshot or just the selected span is replaced.
                if (_textView.Selection.IsEmpty) {
                    edit.Replace(0, snapshot.Length, encapsulated);
                } else {
                    var selectionSpan = _textView.Selection.StreamSelectionSpan.SnapshotSpan;
                    edit.Replace(selectionSpan.Start.Position, selectionSpan.Length, encapsulated);
                }
                edit.Apply();
            }
        }

        /// <summary>
        /// Lists the cached issues without re-analysing. The quick-fix prompt appears only when at
        /// least one issue has rule SA002 or SA003, the two rules ApplyQuickFixes acts on.
        /// </summary>
        private void ShowIssuesPopup()
        {
            if (_currentIssues.Count == 0) {
                MessageBox.Show("No T-SQL analysis issues detected in this query.", "SQL Assistant Code Analysis");
                return;
            }

            var sb = new StringBuilder();
            bool canQuickFix = false;

            foreach (var issue in _currentIssues) {
                sb.AppendLine(string.Format("[{0}] ({1}) Line {2}: {3}", issue.RuleId, issue.Severity, issue.Line, issue.Message));
                if (issue.RuleId == "SA002" || issue.RuleId == "SA003") {
                    canQuickFix = true;
                }
            }

            if (!canQuickFix) {
                MessageBox.Show(sb.ToString(), "SQL Assistant Code Analysis");
                return;
            }

            sb.AppendLine();
            sb.AppendLine("Apply automatic Quick Fix (expand SELECT * / remove NOLOCK hints)?");

            // Only Yes applies the fixes. No, or closing the box, leaves the text as it is.
            var confirm = MessageBox.Show(sb.ToString(), "SQL Assistant Code Analysis", MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm == MessageBoxResult.Yes) {
                ApplyQuickFixes();
            }
        }

        /// <summary>
        /// The fixes work on the issues from the last analysis, not a fresh run. The wildcard is
        /// expanded before NOLOCK hints are removed, so the caret offset is used against the text
        /// it was taken from.
        /// </summary>
        private void ApplyQuickFixes()
        {
            var snapshot = _textView.TextSnapshot;
            string sql = snapshot.GetText();

            // Wildcard expansion uses the caret position and whatever catalog is cached at this
            // moment. It does not check whether the catalog is empty.
            if (_currentIssues.Any(i => i.RuleId == "SA002")) {
                var catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
                string expanded = SqlCompletionEngine.ExpandWildcard(sql, _textView.Caret.Position.BufferPosition.Position, catalog);
                // A null or empty expansion keeps the text as it was, so the NOLOCK fix below
                // still applies.
                if (!string.IsNullOrEmpty(expanded)) {
                    sql = expanded;
                }
            }

            // NOLOCK removal runs on the text after any wildcard expansion, so both fixes land in
            // a single edit.
            if (_currentIssues.Any(i => i.RuleId == "SA003")) {
                sql = SqlCodeAnalyzer.RemoveNoLockHints(sql);
            }

            // Compares with the original snapshot text, so a run in which neither fix changed
            // anything creates no edit.
            if (!string.Equals(sql, snapshot.GetText(), StringComparison.Ordinal)) {
                using (var edit = _textView.TextBuffer.CreateEdit()) {
                    edit.Replace(0, snapshot.Length, sql);
                    edit.Apply();
                }
            }
        }

        /// <summary>
        /// Requires a loaded catalog. The object at the caret is looked up in the snapshot text,
        /// and whatever object comes back is passed to the modal foreign-key window.
        /// </summary>
        private void OpenForeignKeys()
        {
            IReadOnlyList<DatabaseObjectInfo> catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            if (catalog.Count == 0) {
                string catalogError = SsmsHostAdapter.GetLastCatalogError();
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(catalogError)
                        ? "Schema catalog is still loading or not connected."
                        : "Schema catalog failed to load:\n" + catalogError,
                    "SQL Assistant");
                return;
            }

            int caretBufferPosition = _textView.Caret.Position.BufferPosition.Position;
            DatabaseObjectInfo dbObject = SqlCompletionEngine.FindObjectAtOffset(_textView.TextSnapshot.GetText(), caretBufferPosition, catalog).Object;

            if (dbObject == null) {
                MessageBox.Show("Place the cursor on a table name first.", "SQL Assistant");
                return;
            }

            var window = new ForeignKeyPopupWindow(dbObject);
            window.ShowDialog();
        }

        private void OpenRelationDiagram()
        {
            IReadOnlyList<DatabaseObjectInfo> catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            if (catalog.Count == 0)
            {
                string catalogError = SsmsHostAdapter.GetLastCatalogError();
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(catalogError)
                        ? "Schema catalog is still loading or not connected."
                        : "Schema catalog failed to load:\n" + catalogError,
                    "SQL Assistant");
                return;
            }

            int caretBufferPosition = _textView.Caret.Position.BufferPosition.Position;
            DatabaseObjectInfo dbObject = SqlCompletionEngine.FindObjectAtOffset(_textView.TextSnapshot.GetText(), caretBufferPosition, catalog).Object;

            // Falls back in order: the table at the caret, then the first table with any incoming
            // or outgoing foreign key, then the first table of any kind. With the caret on a view,
            // for example, the first table that has foreign keys is chosen.
            DatabaseObjectInfo target = dbObject != null && dbObject.ObjectType == DbObjectType.Table
                ? dbObject
                : catalog.FirstOrDefault(o => o.ObjectType == DbObjectType.Table && (o.OutgoingForeignKeys.Count > 0 || o.IncomingForeignKeys.Count > 0))
                    ?? catalog.FirstOrDefault(o => o.ObjectType == DbObjectType.Table);

            if (target == null)
            {
                MessageBox.Show("No tables found in the current database.", "SQL Assistant");
                return;
            }

            // The whole catalog is passed along with the chosen table.
            var window = new TableRelationDiagramWindow(target, catalog);
            window.ShowDialog();
        }

        private void SmartRenameAtCaret()
        {
            // sql and offset are captured before the dialog opens, and the rename is applied to
            // that captured text. The edit then replaces the whole buffer using the captured
            // snapshot length.
            var snapshot = _textView.TextSnapshot;
            string sql = snapshot.GetText();
            int offset = _textView.Caret.Position.BufferPosition.Position;

            string oldName = SqlRefactorings.GetSymbolAtOffset(sql, offset);
            if (string.IsNullOrWhiteSpace(oldName)) {
                MessageBox.Show("Place the cursor on a table alias or @variable to rename.", "SQL Assistant");
                return;
            }

            var win = new Window
            {
                Title = "Smart Rename '" + oldName + "'",
                Width = 340,
                Height = 140,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                ResizeMode = ResizeMode.NoResize,
                Background = Brushes.White
            };

            var panel = new StackPanel { Margin = new Thickness(12) };
            panel.Children.Add(new TextBlock { Text = "Rename '" + oldName + "' to:", Margin = new Thickness(0, 0, 0, 6) });
            
            var textBox = new TextBox
            {
                Text = oldName,
                Padding = new Thickness(4)
            };
            // The old name is preselected so typing replaces it outright.
            textBox.SelectAll();
            panel.Children.Add(textBox);

            // IsDefault lets Enter confirm. Closing the window any other way leaves DialogResult
            // not true, so nothing is renamed.
            var okBtn = new Button
            {
                Content = "Rename",
                Width = 80,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                IsDefault = true
            };
            okBtn.Click += (sender, e) => { win.DialogResult = true; win.Close(); };
            panel.Children.Add(okBtn);

            win.Content = panel;

            // A blank new name is ignored, and a rename that returns identical text makes no edit.
            if (win.ShowDialog() == true && !string.IsNullOrWhiteSpace(textBox.Text)) {
                string renamedSql = SqlRefactorings.RenameSymbolAtOffset(sql, offset, textBox.Text);
                if (!string.Equals(renamedSql, sql, StringComparison.Ordinal)) {
                    using (var edit = _textView.TextBuffer.CreateEdit()) {
                        edit.Replace(0, snapshot.Length, renamedSql);
                        edit.Apply();
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same catalog guard as the other lookups. The object's definition is fetched
        /// from the host and shown in SqlQuickInfoSource's dialog.
        /// </summary>
        private void ShowDefinitionAtCaret()
        {
            IReadOnlyList<DatabaseObjectInfo> catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            if (catalog.Count == 0) {
                string catalogError = SsmsHostAdapter.GetLastCatalogError();
                MessageBox.Show(
                    string.IsNullOrWhiteSpace(catalogError)
                        ? "Schema catalog is still loading or not connected."
                        : "Schema catalog failed to load:\n" + catalogError,
                    "SQL Assistant");
                return;
            }

            int caretBufferPosition = _textView.Caret.Position.BufferPosition.Position;
            DatabaseObjectInfo dbObject = SqlCompletionEngine.FindObjectAtOffset(_textView.TextSnapshot.GetText(), caretBufferPosition, catalog).Object;

            if (dbObject == null) {
                MessageBox.Show("Place the cursor on a stored procedure, table, view, or function name first.", "SQL Assistant");
                return;
            }

            string definition = SsmsHostAdapter.GetObjectDefinition(dbObject);
            SqlQuickInfoSource.ShowDefinitionDialog(dbObject, definition);
        }

        /// <summary>
        /// Pairs a history entry with its one-line summary. The ListBox shows Summary through
        /// DisplayMemberPath, and a double-click reads Entry to insert the full SQL.
        /// </summary>
        private sealed class HistoryListItem
        {
            public QueryHistoryEntry Entry { get; }
            public string Summary { get; }

            public HistoryListItem(QueryHistoryEntry entry, string summary)
            {
                Entry = entry;
                Summary = summary;
            }
        }

        /// <summary>
        /// Builds the history window in code. A top row holds the search box, which fills the space
        /// left of the Clear button, and the list fills the rest of the window.
        /// </summary>
        private void ShowHistoryPopup()
        {
            // Search(null) serves both for this emptiness check and for the first fill of the
            // list.
            var items = _historyStore.Search(null);
            if (items.Count == 0)
            {
                MessageBox.Show("No saved query history yet. Format or refactor a query to record it.", "SQL Assistant Query History");
                return;
            }

            var win = new Window
            {
                Title = "SQL Assistant - Query History",
                Width = 620,
                Height = 420,
                WindowStartupLocation = WindowStartupLocation.CenterScreen
            };

            var panel = new DockPanel { Margin = new Thickness(10) };

            var topGrid = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 8) };
            // Docking the top row first lets the list, added last to the outer panel, fill the
            // remaining height.
            DockPanel.SetDock(topGrid, Dock.Top);

            var clearBtn = new Button
            {
                Content = "Clear History",
                Padding = new Thickness(10, 4, 10, 4),
                Margin = new Thickness(8, 0, 0, 0),
                Foreground = new SolidColorBrush(Color.FromRgb(0xC6, 0x28, 0x28)), // Red
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(0xEF, 0x9A, 0x9A)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand
            };
            // Docked right and added before the search box, so the search box, as the last child,
            // fills the rest of the row.
            DockPanel.SetDock(clearBtn, Dock.Right);
            topGrid.Children.Add(clearBtn);

            var searchBox = new TextBox { Padding = new Thickness(4) };
            topGrid.Children.Add(searchBox);

            panel.Children.Add(topGrid);

            var listBox = new ListBox
            {
                DisplayMemberPath = "Summary",
            };

            // Rebuilds the list from the store for a filter. "SELECT 1\r\nFROM t" shows as "SELECT
            // 1  FROM t" with two spaces, because \r and \n are each replaced by one. The UTC
            // timestamp is shown in local time using the general short pattern.
            void RefreshHistory(string filter)
            {
                var filtered = _historyStore.Search(filter);
                listBox.ItemsSource = filtered.Select(e => new HistoryListItem(e, 
                    string.Format("[{0:g}] {1}/{2}: {3}", 
                        e.TimestampUtc.ToLocalTime(), 
                        e.ServerName, 
                        e.DatabaseName, 
                        e.SqlText.Replace("\r", " ").Replace("\n", " ")))).ToList();
            }

            RefreshHistory(null);

            // The store is searched again on every keystroke.
            searchBox.TextChanged += (s, e) => RefreshHistory(searchBox.Text);

            clearBtn.Click += (s, e) =>
            {
                // After a confirmed clear, the list is searched again with whatever filter text is
                // still in the box.
                if (MessageBox.Show("Clear all saved query history?", "SQL Assistant Query History", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes) {
                    _historyStore.Clear();
                    RefreshHistory(searchBox.Text);
                }
            };

            listBox.MouseDoubleClick += (s, e) =>
            {
                // Does nothing unless the list's selected item is a HistoryListItem.
                if (!(listBox.SelectedItem is HistoryListItem selected)) {
                    return;
                }

                // Insert selected history text at the current caret in editor
                using (var edit = _textView.TextBuffer.CreateEdit())
                {
                    // A zero-length replace at the caret inserts the stored SQL without
                    // overwriting anything. The window then closes.
                    edit.Replace(_textView.Caret.Position.BufferPosition.Position, 0, selected.Entry.SqlText);
                    edit.Apply();
                    win.Close();
                }
            };

            panel.Children.Add(listBox);
            win.Content = panel;
            win.ShowDialog();
        }

        /// <summary>
        /// Sets the bar in one of three ways: not connected when the server is blank, neutral
        /// colours when no rule matches, or the matched rule's colour and label. Every path sets
        /// Visibility to Visible.
        /// </summary>
        public void UpdateServerContext(string serverName, string databaseName)
        {
            // Null is stored as empty. The blank check below still tests the argument as passed.
            _currentServer = serverName ?? string.Empty;
            _currentDatabase = databaseName ?? string.Empty;

            if (string.IsNullOrWhiteSpace(serverName)) {
                Background = BarBackgroundBrush;
                _label.Foreground = DisconnectedAccentBrush;
                _label.Text = "[SQL Assistant] Not connected";
                Visibility = Visibility.Visible;
                return;
            }

            var settings = SettingsStore.Current;
            IReadOnlyList<ServerColorRule> rules = settings.ParseServerColorRules();
            // With no parsed rule the server is matched against DefaultRules. With no match the
            // label shows the server in neutral colours.
            var matched = ServerColorRule.MatchFirst(serverName, rules.Count > 0 ? rules : DefaultRules);

            if (matched == null) {
                Background = BarBackgroundBrush;
                _label.Foreground = DisconnectedAccentBrush;
                _label.Text = string.IsNullOrWhiteSpace(databaseName)
                    ? "[SQL Assistant] " + serverName
                    : "[SQL Assistant] " + serverName + "  |  " + databaseName;
                Visibility = Visibility.Visible;
                return;
            }

            // HexColor goes through BrushConverter, which throws on a string it cannot parse.
            SolidColorBrush accent = (SolidColorBrush)new BrushConverter().ConvertFromString(matched.HexColor);
            // With fill on, the accent colours the whole bar and the text is white. With fill off,
            // the bar stays at its default background and only the text takes the accent.
            if (settings.FillServerBannerBackground)
            {
                Background = accent;
                _label.Foreground = Brushes.White;
            }
            else
            {
                Background = BarBackgroundBrush;
                _label.Foreground = accent;
            }

            // For a rule labelled PRODUCTION, server S and database D, the text reads
            // "[PRODUCTION] S  |  D". With a blank database the separator and database are
            // dropped.
            _label.Text = string.IsNullOrWhiteSpace(databaseName)
                ? "[" + matched.Label + "] " + serverName
                : "[" + matched.Label + "] " + serverName + "  |  " + databaseName;

            Visibility = Visibility.Visible;
        }

        /// <summary>
        /// The margin's visual element is this Border itself.
        /// </summary>
        public FrameworkElement VisualElement => this;

        /// <summary>
        /// Reports the rendered height: 28 once laid out, and 0 before layout or while collapsed.
        /// </summary>
        public double MarginSize => ActualHeight;

        /// <summary>
        /// Tied to visibility, so a banner collapsed in a results or messages pane also reports
        /// itself as disabled.
        /// </summary>
        public bool Enabled => Visibility == Visibility.Visible;

        public ITextViewMargin GetTextViewMargin(string marginName)
        {
            // Returns this margin only for the exact name "SqlAssistantServerBanner", and null for
            // any other.
            return marginName == "SqlAssistantServerBanner" ? this : null;
        }

        public void Dispose()
        {
            // A second call returns here. The flag is set before anything else, so refresh
            // methods, queued badge updates or timer ticks that arrive later exit early.
            if (_disposed) {
                return;
            }

            _disposed = true;

            // Save last session query to history
            try
            {
                // Records the final buffer text with the last server and database. Any exception
                // is swallowed so the unhooking below still runs.
                string text = _textView.TextSnapshot.GetText();
                if (!string.IsNullOrWhiteSpace(text))
                {
                    _historyStore.Add(text, _currentServer, _currentDatabase);
                }
            }
            catch
            {
                // Quiet failure
            }

            // Stops the poll, removes the handlers the constructor attached to the view, buffer
            // and TabSessionManager, and unregisters the view.
            _refreshTimer.Stop();
            _textView.GotAggregateFocus -= OnGotAggregateFocus;
            _textView.TextBuffer.Changed -= OnTextBufferChanged;
            TabSessionManager.SessionStatusChanged -= OnSessionStatusChanged;
            TabSessionManager.UnregisterView(_textView);
        }

        /// <summary>
        /// Queues the badge update on this element's dispatcher at Background priority instead of
        /// touching the badge inside the event. UpdateSessionBadge checks _disposed again when the
        /// queued call runs.
        /// </summary>
        private void OnSessionStatusChanged()
        {
            if (_disposed) {
                return;
            }
            Dispatcher.BeginInvoke(new Action(UpdateSessionBadge), DispatcherPriority.Background);
        }

        /// <summary>
        /// A disabled indicator just hides the badge. Otherwise precedence is error, then saved,
        /// then not saved: a non-empty LastSaveError wins even when LastSavedAt has a value.
        /// </summary>
        private void UpdateSessionBadge()
        {
            if (_disposed) {
                return;
            }

            var settings = SettingsStore.Current;
            if (!settings.ShowTabSaveIndicator) {
                _sessionBadge.Visibility = Visibility.Collapsed;
                return;
            }

            _sessionBadge.Visibility = Visibility.Visible;

            if (!string.IsNullOrEmpty(TabSessionManager.LastSaveError)) {
                _sessionBadge.Text = "⚠ Save failed";
                _sessionBadge.Foreground = IssueAlertBackgroundBrush;
                _sessionBadge.ToolTip = TabSessionManager.LastSaveError;
            } else if (TabSessionManager.LastSavedAt.HasValue) {
                // With LastSavedTabCount 3 and a save at 14:05:09, the badge reads "💾 Saved (3)"
                // and the tooltip "Last saved 3 tab(s) at 14:05:09".
                _sessionBadge.Text = string.Format("💾 Saved ({0})", TabSessionManager.LastSavedTabCount);
                _sessionBadge.Foreground = new SolidColorBrush(Color.FromRgb(0x2E, 0x7D, 0x32));
                _sessionBadge.ToolTip = string.Format("Last saved {0} tab(s) at {1:HH:mm:ss}", TabSessionManager.LastSavedTabCount, TabSessionManager.LastSavedAt.Value);
            } else {
                _sessionBadge.Text = "💾 Not saved yet";
                _sessionBadge.Foreground = DisconnectedAccentBrush;
                _sessionBadge.ToolTip = "Tab session will auto-save shortly";
            }
        }

        /// <summary>
        /// Walks from this element's window handle to the Windows Forms control containing it, then
        /// up the parent chain. Returns true when any type name contains "Message" or "Result",
        /// ignoring case.
        /// </summary>
        private bool IsHostedInResultsOrMessagesPane()
        {
            try
            {
                // With no HwndSource, for example before the element is presented, the walk is
                // skipped and the result is false.
                var hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
                if (hwndSource != null)
                {
                    var parent = System.Windows.Forms.Control.FromChildHandle(hwndSource.Handle);
                    while (parent != null)
                    {
                        var typeName = parent.GetType().Name;
                        if (typeName.IndexOf("Message", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            typeName.IndexOf("Result", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return true;
                        }
                        parent = parent.Parent;
                    }
                }
            }
            catch
            {
                // Ignore resolution errors
            }
            // Any lookup error also ends here, so the banner counts as not hosted in those panes
            // and stays visible.
            return false;
        }
    }
}
