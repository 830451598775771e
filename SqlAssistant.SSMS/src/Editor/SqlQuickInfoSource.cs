/*
 * Supplies hover tooltips for database objects named in the SQL editor by matching the token under
 * the cursor against a cached catalog. A tooltip shell is returned at once, and a background task
 * later fills it after fetching, formatting and line-capping the object's definition. The same
 * shell builder and syntax colouring also back a modal dialog that shows a definition in full.
 * Definitions up to MaxFormatLength characters go through the formatter, and only text up to
 * MaxHighlightedLength characters is coloured token by token. WPF elements are created and changed
 * on the dispatcher, while the definition lookup and formatting run off it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using SqlAssistant.Core.Completion;
using SqlAssistant.Core.Formatting;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Settings;

namespace SqlAssistant.SSMS.Editor
{
    /// <summary>
    /// Holds only the buffer it was created for, so each session's trigger point is mapped onto
    /// that buffer's current snapshot.
    /// </summary>
    internal sealed class SqlQuickInfoSource : IAsyncQuickInfoSource
    {
        private readonly ITextBuffer _textBuffer;
        /// <summary>
        /// Definitions longer than this many characters skip SqlFormatter and are shown as trimmed
        /// raw text, in both the tooltip and the dialog.
        /// </summary>
        private const int MaxFormatLength = 25000;
        /// <summary>
        /// Line cap passed to BuildPreviewText for the tooltip only; the dialog shows every line.
        /// </summary>
        private const int MaxTooltipPreviewLines = 250;

        /// <summary>
        /// Above this many characters BuildCodeElement uses an uncoloured TextBox instead of
        /// building one Run per token.
        /// </summary>
        private const int MaxHighlightedLength = 8000;

        public SqlQuickInfoSource(ITextBuffer textBuffer)
        {
            _textBuffer = textBuffer;
        }

        /// <summary>
        /// Returns null when the tooltip setting is off, the session has no point in this buffer,
        /// the catalog is empty, or no catalog object sits under the cursor. Otherwise it returns a
        /// tooltip whose body is filled in after this method has already returned.
        /// </summary>
        public async Task<QuickInfoItem?> GetQuickInfoItemAsync(IAsyncQuickInfoSession session, CancellationToken cancellationToken)
        {
            if (!SettingsStore.Current.EnableQuickInfoTooltip)
                return null;

            var triggerPoint = session.GetTriggerPoint(_textBuffer.CurrentSnapshot);
            if (!triggerPoint.HasValue)
                return null;

            var catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            // A catalog with no entries yields no tooltip for this hover; nothing here waits for
            // it to fill.
            if (catalog.Count == 0)
                return null;

            var snapshot = triggerPoint.Value.Snapshot;
            // The lookup gets the full snapshot text plus the trigger offset, and returns the
            // matched object with the token's start and length in that text.
            var text = snapshot.GetText();
            // A zero or negative length means no usable token was found under the cursor.
            var (obj, tokenStart, tokenLength) = SqlCompletionEngine.FindObjectAtOffset(text, triggerPoint.Value.Position, catalog);
            if (obj == null || tokenLength <= 0)
                return null;

            // EdgeInclusive makes the span take in text typed at either edge of the token, so the
            // tooltip stays applicable while the name is edited in place.
            var applicableToSpan = snapshot.CreateTrackingSpan(
                tokenStart,
                tokenLength,
                SpanTrackingMode.EdgeInclusive);

            // WPF elements must be created on the UI thread, so the shell and its loading message
            // are built through the dispatcher. The three returned handles are what the background
            // task later updates.
            var (border, contentHost, copyButton) = await Application.Current.Dispatcher.InvokeAsync(
                () => BuildTooltipShell(obj, $"⏳ Loading definition for {obj.FullName}..."),
                System.Windows.Threading.DispatcherPriority.Normal,
                cancellationToken);

            // Fire-and-forget: the tooltip is returned immediately and this task swaps in the
            // definition later. If the token is already cancelled when Task.Run is called, the
            // delegate never runs and the loading text stays.
            _ = Task.Run(() =>
            {
                try
                {
                    // Cancellation is checked both before and after the definition lookup, so a
                    // cancelled session skips formatting and the UI update.
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    var rawDefinition = SsmsHostAdapter.GetObjectDefinition(obj).Trim();
                    if (cancellationToken.IsCancellationRequested)
                        return;

                    string fullSql;
                    if (string.IsNullOrWhiteSpace(rawDefinition))
                    {
                        // Only the displayed text gets this placeholder; the Copy button is still
                        // disabled below because it tests rawDefinition, not fullSql.
                        fullSql = "-- Definition not available.";
                    }
                    else if (rawDefinition.Length <= MaxFormatLength)
                    {
                        var formatted = SqlFormatter.Format(rawDefinition, null);
                        // A formatter failure or empty output falls back to the trimmed raw
                        // definition rather than showing nothing.
                        fullSql = formatted.Success && !string.IsNullOrWhiteSpace(formatted.FormattedSql)
                            ? formatted.FormattedSql.Trim()
                            : rawDefinition;
                    }
                    else
                    {
                        // For example, a 30,000-character definition exceeds MaxFormatLength and
                        // is used only trimmed, unformatted.
                        fullSql = rawDefinition;
                    }

                    // Example: a 600-line definition gives the first 250 lines, totalLines 600 and
                    // truncated true.
                    var (previewSql, totalLines, truncated) = BuildPreviewText(fullSql, MaxTooltipPreviewLines);

                    // Controls may only be touched on the dispatcher thread; Background priority
                    // lets pending input and rendering run first.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // The session may have ended while the definition loaded, and in that case
                        // a dismissed tooltip is left alone.
                        if (cancellationToken.IsCancellationRequested || session.State == QuickInfoSessionState.Dismissed)
                            return;

                        copyButton.IsEnabled = !string.IsNullOrWhiteSpace(rawDefinition);
                        // Tag holds the full formatted text, not the line-capped preview, so Copy
                        // puts the whole script on the clipboard.
                        copyButton.Tag = fullSql;

                        var codePanel = new StackPanel { Focusable = false };
                        codePanel.Children.Add(BuildCodeElement(previewSql));

                        // The note quotes MaxTooltipPreviewLines, the same cap passed to
                        // BuildPreviewText above.
                        if (truncated)
                        {
                            codePanel.Children.Add(new TextBlock
                            {
                                Text = $"… Showing first {MaxTooltipPreviewLines} of {totalLines} lines. Click Copy or use Def (F12) for the full script.",
                                FontSize = 10.5,
                                FontStyle = FontStyles.Italic,
                                Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                                Margin = new Thickness(0, 8, 0, 0),
                                Focusable = false
                            });
                        }

                        contentHost.Content = codePanel;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                catch
                {
                    // Exceptions thrown before the UI update is queued replace the loading text
                    // with an error line; the Copy button stays disabled because its Tag and
                    // IsEnabled were never set.
                    Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        contentHost.Content = new TextBlock
                        {
                            Text = "Could not load definition.",
                            Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113)),
                            FontSize = 11.5,
                            Focusable = false
                        };
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
            }, cancellationToken);

            // The tooltip applies to the object token only, so moving to another object on the
            // same line starts a new query.
            return new QuickInfoItem(applicableToSpan, border);
        }

        // Opens the definition in a dialog that uses the same Border/copy-button
        // block as the hover tooltip.
        public static void ShowDefinitionDialog(DatabaseObjectInfo obj, string rawDefinition)
        {
            // Unlike the tooltip path, there is no empty-definition placeholder or line cap here:
            // the trimmed text is shown whole, and it is formatted when it is short enough.
            var fullSql = rawDefinition.Trim();
            string body = fullSql;
            if (fullSql.Length <= MaxFormatLength)
            {
                var formatted = SqlFormatter.Format(fullSql, null);
                if (formatted.Success && !string.IsNullOrWhiteSpace(formatted.FormattedSql))
                    body = formatted.FormattedSql.Trim();
            }

            // The window background uses the same colour as the shell's border, so the Border
            // blends into the dialog.
            var win = new Window
            {
                Title = $"{obj.FullName} [{obj.ObjectType}]",
                Width = 760,
                Height = 480,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                Background = new SolidColorBrush(Color.FromRgb(30, 34, 42)),
                Content = BuildTooltipElement(obj, body)
            };
            // PreviewKeyDown tunnels from the window before its children see the key, so Escape
            // closes the dialog even while a child has focus.
            win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
            // ShowDialog blocks the caller until the window closes.
            win.ShowDialog();
        }

        // Non-tooltip counterpart to BuildTooltipShell for the dialog above:
        // same Border + Copy button, just populated right away with the already-formatted
        // text instead of being filled in later from a background task.
        private static UIElement BuildTooltipElement(DatabaseObjectInfo obj, string definition)
        {
            // Passing null skips the loading-status text, since the content is set straight away.
            var shell = BuildTooltipShell(obj, initialStatus: null);
            shell.CopyButton.IsEnabled = !string.IsNullOrWhiteSpace(definition);
            shell.CopyButton.Tag = definition;
            shell.ContentHost.Content = BuildCodeElement(definition);
            return shell.Border;
        }

        /// <summary>
        /// Builds a header with a type badge, the full name and a Copy button docked right, above a
        /// scrolling content host. It returns the outer Border plus the two parts callers fill in
        /// afterwards: the ScrollViewer's Content and the button's Tag and IsEnabled.
        /// </summary>
        private static (Border Border, ScrollViewer ContentHost, Button CopyButton) BuildTooltipShell(DatabaseObjectInfo obj, string? initialStatus)
        {
            var border = new Border
            {
                MaxWidth = 720,
                Background = new SolidColorBrush(Color.FromRgb(30, 34, 42)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(59, 66, 82)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(6),
                Padding = new Thickness(0),
                Focusable = false
            };

            var panel = new StackPanel { Focusable = false };

            var headerBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(39, 46, 59)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(59, 66, 82)),
                BorderThickness = new Thickness(0, 0, 0, 1),
                CornerRadius = new CornerRadius(5, 5, 0, 0),
                Padding = new Thickness(10, 6, 10, 6),
                Focusable = false
            };

            var headerRow = new DockPanel { LastChildFill = true, Focusable = false };

            // Starts disabled with no Tag, and callers enable it and store the text to copy once a
            // definition is known. Focusable false stops it from taking keyboard focus.
            var copyButton = new Button
            {
                Content = "📋 Copy",
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(12, 0, 0, 0),
                Background = new SolidColorBrush(Color.FromRgb(46, 125, 50)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(67, 160, 71)),
                BorderThickness = new Thickness(1),
                Cursor = Cursors.Hand,
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false,
                IsEnabled = false,
                ToolTip = "Copy SQL definition to clipboard"
            };
            copyButton.Click += (_, e) =>
            {
                // Marking the click handled stops it from bubbling up to parent elements.
                e.Handled = true;
                // Tag is read at click time, so the text assigned after the shell was built is
                // what gets copied; an empty or non-string Tag does nothing.
                if (copyButton.Tag is string value && !string.IsNullOrEmpty(value))
                {
                    Clipboard.SetText(value);
                    copyButton.Content = "✓ Copied";
                }
            };
            // The button docks right, and with LastChildFill the name panel added after it takes
            // the remaining width.
            DockPanel.SetDock(copyButton, Dock.Right);
            headerRow.Children.Add(copyButton);

            var leftPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Focusable = false
            };

            var typeBadge = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(21, 101, 192)),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 1, 5, 1),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock
                {
                    Text = obj.ObjectType.ToString().ToUpperInvariant(),
                    FontSize = 9.5,
                    FontWeight = FontWeights.Bold,
                    Foreground = Brushes.White
                }
            };

            var namePart = new TextBlock
            {
                Text = obj.FullName,
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                Foreground = new SolidColorBrush(Color.FromRgb(229, 233, 240)),
                VerticalAlignment = VerticalAlignment.Center
            };

            leftPanel.Children.Add(typeBadge);
            leftPanel.Children.Add(namePart);
            headerRow.Children.Add(leftPanel);
            headerBorder.Child = headerRow;
            panel.Children.Add(headerBorder);

            // MaxHeight caps the body, so long content scrolls inside the tooltip instead of
            // making it grow.
            var contentHost = new ScrollViewer
            {
                MaxHeight = 360,
                Padding = new Thickness(10, 8, 10, 8),
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                Focusable = false
            };

            // A null or empty status leaves Content unset for the caller to fill.
            if (!string.IsNullOrEmpty(initialStatus))
            {
                contentHost.Content = new TextBlock
                {
                    Text = initialStatus,
                    FontSize = 11.5,
                    FontStyle = FontStyles.Italic,
                    Foreground = new SolidColorBrush(Color.FromRgb(148, 163, 184)),
                    Focusable = false
                };
            }

            panel.Children.Add(contentHost);
            border.Child = panel;
            return (border, contentHost, copyButton);
        }

        /// <summary>
        /// Short SQL becomes a coloured TextBlock made of Runs. Text over MaxHighlightedLength goes
        /// into a read-only, borderless, non-wrapping TextBox in the default colour, which avoids
        /// creating one Run per token.
        /// </summary>
        private static UIElement BuildCodeElement(string sql)
        {
            if (sql.Length <= MaxHighlightedLength)
            {
                var text = new TextBlock
                {
                    FontFamily = new FontFamily("Consolas"),
                    FontSize = 11.5,
                    Focusable = false
                };
                PopulateHighlightedSql(text, sql);
                return text;
            }

            return new TextBox
            {
                Text = sql,
                IsReadOnly = true,
                BorderThickness = new Thickness(0),
                Background = Brushes.Transparent,
                Foreground = DefaultBrush,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 11.5,
                TextWrapping = TextWrapping.NoWrap,
                Focusable = false
            };
        }

        // Caps how much of a (potentially huge) definition ends up inside the hover
        // tooltip. The Copy button still carries the full definition.
        private static (string Text, int TotalLines, bool Truncated) BuildPreviewText(string sql, int maxLines)
        {
            // CRLF is normalised first so split lines carry no trailing carriage return. A
            // trailing newline counts as one more, empty, line; for example "a\r\nb\r\n" gives 3
            // lines.
            var lines = sql.Replace("\r\n", "\n").Split('\n');
            if (lines.Length <= maxLines)
                return (sql, lines.Length, false);

            // Kept lines are rejoined with Environment.NewLine, so a truncated preview may use
            // different line endings than the input.
            return (string.Join(Environment.NewLine, lines.Take(maxLines)), lines.Length, true);
        }

        /// <summary>
        /// A case-insensitive set; a token is coloured as a keyword only when the word group
        /// matched it and it is found here.
        /// </summary>
        private static readonly HashSet<string> SqlKeywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT","FROM","WHERE","INNER","LEFT","RIGHT","FULL","CROSS","JOIN","ON","GROUP","BY","ORDER","HAVING","DISTINCT",
            "TOP","AS","AND","OR","NOT","IN","IS","NULL","LIKE","BETWEEN","EXISTS","CASE","WHEN","THEN","ELSE","END","INSERT",
            "INTO","VALUES","UPDATE","SET","DELETE","CREATE","ALTER","DROP","TABLE","VIEW","PROCEDURE","PROC","FUNCTION","RETURNS",
            "RETURN","BEGIN","DECLARE","EXEC","EXECUTE","NOCOUNT","WITH","NOLOCK","UNION","ALL","PRIMARY","KEY","FOREIGN","REFERENCES",
            "CONSTRAINT","DEFAULT","IDENTITY","INT","BIGINT","SMALLINT","TINYINT","BIT","DECIMAL","NUMERIC","MONEY","FLOAT","REAL",
            "DATE","DATETIME","DATETIME2","TIME","VARCHAR","NVARCHAR","CHAR","NCHAR","TEXT","UNIQUEIDENTIFIER","IF","WHILE","TRY",
            "CATCH","THROW","OUTPUT","OUT","READONLY","ASC","DESC","COUNT","SUM","AVG","MIN","MAX"
        };

        /// <summary>
        /// Alternatives are tried left to right at each position, so comments and strings win over
        /// the words inside them. A doubled quote stays inside one string, the N prefix is
        /// included, and @@ names count as variables. An unclosed string or block comment doesn't
        /// match as a whole, so its opening characters fall into the gaps and its contents are
        /// tokenised as ordinary text.
        /// </summary>
        private static readonly Regex TokenRegex = new Regex(
            "(?<comment>--[^\\r\\n]*|/\\*[\\s\\S]*?\\*/)"
            + "|(?<string>N?'(?:''|[^'])*')"
            + "|(?<var>@@?[A-Za-z_][\\w]*)"
            + "|(?<number>\\b\\d+(?:\\.\\d+)?\\b)"
            + "|(?<word>\\b[A-Za-z_][\\w]*\\b)",
            RegexOptions.Compiled);

        /// <summary>
        /// These brushes are shared by every tooltip, and each Run references one of them.
        /// </summary>
        private static readonly Brush DefaultBrush = new SolidColorBrush(Color.FromRgb(212, 212, 212));
        private static readonly Brush KeywordBrush = new SolidColorBrush(Color.FromRgb(86, 156, 214));
        private static readonly Brush StringBrush = new SolidColorBrush(Color.FromRgb(206, 145, 120));
        private static readonly Brush CommentBrush = new SolidColorBrush(Color.FromRgb(106, 153, 85));
        private static readonly Brush VariableBrush = new SolidColorBrush(Color.FromRgb(156, 220, 254));
        private static readonly Brush NumberBrush = new SolidColorBrush(Color.FromRgb(181, 206, 168));

        private static void PopulateHighlightedSql(TextBlock target, string sql)
        {
            var lastIndex = 0;
            // Text between matches, such as whitespace, punctuation and operators, is added as
            // default-coloured Runs, so the Runs joined together reproduce the input exactly.
            foreach (Match match in TokenRegex.Matches(sql))
            {
                if (match.Index > lastIndex)
                    target.Inlines.Add(new Run(sql.Substring(lastIndex, match.Index - lastIndex)) { Foreground = DefaultBrush });

                Brush brush = DefaultBrush;
                FontWeight weight = FontWeights.Normal;

                if (match.Groups["comment"].Success)
                {
                    brush = CommentBrush;
                }
                else if (match.Groups["string"].Success)
                {
                    brush = StringBrush;
                }
                else if (match.Groups["var"].Success)
                {
                    brush = VariableBrush;
                }
                else if (match.Groups["number"].Success)
                {
                    brush = NumberBrush;
                }
                else if (match.Groups["word"].Success && SqlKeywords.Contains(match.Value))
                {
                    brush = KeywordBrush;
                    weight = FontWeights.SemiBold;
                }

                target.Inlines.Add(new Run(match.Value) { Foreground = brush, FontWeight = weight });
                lastIndex = match.Index + match.Length;
            }

            // Any text after the last match is kept in the default colour.
            if (lastIndex < sql.Length)
                target.Inlines.Add(new Run(sql.Substring(lastIndex)) { Foreground = DefaultBrush });
        }

        /// <summary>
        /// The source holds no subscriptions or other state to release.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
