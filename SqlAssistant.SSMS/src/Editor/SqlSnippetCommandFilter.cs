/*
 * Intercepts editor commands for one SQL text view, handles some of them itself and passes the
 * rest to the Next target in the command chain. Tab and Enter commit the open completion. With no
 * list open, Tab tries snippet, EXEC-template and wildcard expansion, in that order. The
 * open-line-above command runs the statement around the caret, and go-to-definition opens a dialog
 * with the object's definition. After Next has handled a typed character, Backspace or Delete, the
 * filter starts, filters or dismisses a completion session and tracks the one it started in
 * _activeSession. Each session's popup is restyled from SettingsStore.Current by writing brushes,
 * styles and an item template into its WPF visual tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using SqlAssistant.Core.Completion;
using SqlAssistant.Core.Parsing;
using SqlAssistant.Core.Snippets;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Settings;
using SqlAssistant.Core.History;

namespace SqlAssistant.SSMS.Editor
{
    internal sealed class SqlSnippetCommandFilter : IOleCommandTarget
    {
        private readonly IWpfTextView _textView;
        private readonly ICompletionBroker _completionBroker;
        /// <summary>
        /// The session this filter started. The Dismissed handler added in TriggerCompletion sets
        /// it back to null, so null means no session of ours is open.
        /// </summary>
        private ICompletionSession? _activeSession;

        /// <summary>
        /// The next command target in the chain, assigned after construction. While it is null,
        /// QueryStatus and Exec report OLECMDERR_E_NOTSUPPORTED for any command this filter does
        /// not consume itself.
        /// </summary>
        public IOleCommandTarget Next
        {
            get;
            set;
        }

        public SqlSnippetCommandFilter(IWpfTextView textView, ICompletionBroker completionBroker)
        {
            _textView = textView;
            _completionBroker = completionBroker;
        }

        /// <summary>
        /// Status queries are not answered here; every query is forwarded unchanged, so the chain
        /// decides whether commands are enabled.
        /// </summary>
        public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
        {
            if (Next is null)
            {
                return (int)Constants.OLECMDERR_E_NOTSUPPORTED;
            }

            return Next.QueryStatus(ref pguidCmdGroup, cCmds, prgCmds, pCmdText);
        }

        /// <summary>
        /// Returning S_OK without calling Next consumes the command, so the editor never sees it.
        /// Any path that falls through reaches Next.Exec, and the post-processing below then runs
        /// only when Next succeeded.
        /// </summary>
        public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
        {
            // Go-to-definition is consumed only when a definition was actually shown. Otherwise
            // the command goes on to Next, because the VSStd2K branch below cannot match this
            // command group.
            if (pguidCmdGroup == VSConstants.GUID_VSStandardCommandSet97 && nCmdID == (uint)VSConstants.VSStd97CmdID.GotoDefn)
            {
                if (TryShowDefinitionAtCaret())
                    return VSConstants.S_OK;
            }

            if (pguidCmdGroup == VSConstants.VSStd2K)
            {
                VSConstants.VSStd2KCmdID commandId = (VSConstants.VSStd2KCmdID)nCmdID;
                if (commandId == VSConstants.VSStd2KCmdID.TAB || commandId == VSConstants.VSStd2KCmdID.RETURN)
                {
                    // Prefers our own live session and falls back to any undismissed session the
                    // broker holds for this view, so Tab and Enter also commit lists that another
                    // source opened.
                    ICompletionSession? completionSession = (_activeSession != null && !_activeSession.IsDismissed) 
                        ? _activeSession 
                        : _completionBroker.GetSessions(_textView).FirstOrDefault(s => !s.IsDismissed);

                    if (completionSession != null)
                    {
                        CompletionSet? selectedSet = completionSession.SelectedCompletionSet;
                        // Uses the highlighted item, or the first item in the set when nothing is
                        // highlighted. For example, if a list shows three items and none is
                        // selected, Tab commits the first one.
                        Completion? item = selectedSet?.SelectionStatus.Completion 
                            ?? selectedSet?.Completions.FirstOrDefault();

                        if (selectedSet != null && item != null)
                        {
                            // Commit needs a selected completion. When the item came from the
                            // FirstOrDefault fallback, it is marked selected here. It is also
                            // flagged as the unique match when it is the only entry in the set.
                            if (!selectedSet.SelectionStatus.IsSelected || selectedSet.SelectionStatus.Completion == null)
                            {
                                selectedSet.SelectionStatus = new CompletionSelectionStatus(item, true, selectedSet.Completions.Count == 1);
                            }
                            // Returning S_OK after Commit keeps the Tab or Enter itself from being
                            // inserted into the buffer.
                            completionSession.Commit();
                            
                            // After a Tab commit, the line up to the caret is checked at once for
                            // an EXEC template, so committing a procedure name can expand directly
                            // into a full call.
                            if (commandId == VSConstants.VSStd2KCmdID.TAB)
                            {
                                TryExpandExecAtCaret();
                            }
                            return VSConstants.S_OK;
                        }
                        else
                        {
                            // A session with no set or no item is closed, and the key then falls
                            // through to snippet handling or to Next as a plain Tab or Enter.
                            completionSession.Dismiss();
                        }
                    }

                    // Expansions run only when no text is selected, so Tab over a selection keeps
                    // its usual meaning. The || below stops at the first expansion that succeeds.
                    if (commandId == VSConstants.VSStd2KCmdID.TAB && _textView.Selection.IsEmpty && SettingsStore.Current.EnableSnippets)
                    {
                        if (TryExpandSnippetAtCaret())
                        {
                            if (SettingsStore.Current.EnableIntelliSense && ShouldTriggerAfterSpace())
                            {
                                TriggerCompletion();
                            }
                            return VSConstants.S_OK;
                        }
                        if (TryExpandExecAtCaret() || TryExpandWildcardAtCaret())
                        {
                            return VSConstants.S_OK;
                        }
                    }
                }
                else if (commandId == VSConstants.VSStd2KCmdID.OPENLINEABOVE)
                {
                    // This command is always consumed, even when ExecuteCurrentStatement finds
                    // nothing to run, so the editor never opens a new line above.
                    ExecuteCurrentStatement();
                    return VSConstants.S_OK;
                }
                else if (commandId == VSConstants.VSStd2KCmdID.AUTOCOMPLETE || commandId == VSConstants.VSStd2KCmdID.COMPLETEWORD)
                {
                    // With IntelliSense disabled, these commands fall through to Next, so the
                    // host's own completion still works.
                    if (SettingsStore.Current.EnableIntelliSense)
                    {
                        TriggerCompletion();
                        return VSConstants.S_OK;
                    }
                }
                else if (commandId == VSConstants.VSStd2KCmdID.CANCEL)
                {
                    // Escape is consumed only when it closes our own session. Otherwise it reaches
                    // Next, which handles sessions from other sources.
                    if (_activeSession != null && !_activeSession.IsDismissed)
                    {
                        _activeSession.Dismiss();
                        return VSConstants.S_OK;
                    }
                }
            }

            // From here on, the command has already been applied by Next, so for TYPECHAR the
            // character is in the buffer and the caret sits after it.
            int result = Next is null ? (int)Constants.OLECMDERR_E_NOTSUPPORTED : Next.Exec(ref pguidCmdGroup, nCmdID, nCmdexecopt, pvaIn, pvaOut);

            if (result == VSConstants.S_OK && pguidCmdGroup == VSConstants.VSStd2K)
            {
                VSConstants.VSStd2KCmdID commandId = (VSConstants.VSStd2KCmdID)nCmdID;
                if (commandId == VSConstants.VSStd2KCmdID.TYPECHAR && pvaIn != IntPtr.Zero)
                {
                    // For TYPECHAR, pvaIn points to a VARIANT holding the character as an unsigned
                    // 16-bit value, which is unboxed and then converted to char.
                    char typedChar = (char)(ushort)Marshal.GetObjectForNativeVariant(pvaIn);
                    if (SettingsStore.Current.EnableIntelliSense && typedChar == '.')
                    {
                        // A dot starts member completion, so any open list is dismissed and a new
                        // session is built at the new caret position.
                        TriggerCompletion(forceRestart: true);
                    }
                    else if (SettingsStore.Current.EnableIntelliSense && (char.IsLetterOrDigit(typedChar) || typedChar == '_'))
                    {
                        if (_activeSession == null || _activeSession.IsDismissed)
                        {
                            // A letter, digit or underscore narrows an open list through Filter.
                            // With no list open, it starts one, and it replaces another source's
                            // list only when PrioritizeToolIntelliSense is set.
                            TriggerCompletion(forceRestart: SettingsStore.Current.PrioritizeToolIntelliSense);
                        }
                        else
                        {
                            _activeSession.Filter();
                        }
                    }
                    else if (typedChar == ' ')
                    {
                        // A space always ends our session, whether or not IntelliSense is enabled.
                        // A new list opens only when the text before the caret ends in a keyword
                        // and whitespace.
                        if (_activeSession != null && !_activeSession.IsDismissed)
                        {
                            _activeSession.Dismiss();
                        }
                        if (SettingsStore.Current.EnableIntelliSense && ShouldTriggerAfterSpace())
                        {
                            TriggerCompletion(forceRestart: true);
                        }
                    }
                }
                else if (commandId == VSConstants.VSStd2KCmdID.BACKSPACE || commandId == VSConstants.VSStd2KCmdID.DELETE)
                {
                    // Deleting text re-filters our own session, or else every active broker
                    // session for the view, so the lists follow the shorter word.
                    if (_activeSession != null && !_activeSession.IsDismissed)
                    {
                        _activeSession.Filter();
                    }
                    else if (_completionBroker.IsCompletionActive(_textView))
                    {
                        foreach (ICompletionSession s in _completionBroker.GetSessions(_textView))
                        {
                            s.Filter();
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Returns true when the current line, up to the caret, ends with ON, FROM, JOIN, INTO,
        /// UPDATE, EXEC or EXECUTE followed by whitespace, in any case. The caret at column 0 gives
        /// false.
        /// </summary>
        private bool ShouldTriggerAfterSpace()
        {
            SnapshotPoint caret = _textView.Caret.Position.BufferPosition;
            ITextSnapshotLine line = caret.GetContainingLine();
            int lineOffset = caret.Position - line.Start.Position;
            if (lineOffset <= 0)
            {
                return false;
            }

            // Only the text left of the caret is tested, and \s+$ needs at least one trailing
            // blank. For example, "select * from " matches, "select * from" does not, and "xfrom "
            // does not, because \b needs a word boundary before the keyword.
            string prefix = line.GetText().Substring(0, lineOffset);
            return System.Text.RegularExpressions.Regex.IsMatch(prefix, "\\b(?:ON|FROM|JOIN|INTO|UPDATE|EXEC|EXECUTE)\\s+$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Opens a completion session at the caret and records it in _activeSession. Without
        /// forceRestart, an existing active session is left alone and no new one starts.
        /// </summary>
        private void TriggerCompletion(bool forceRestart = false)
        {
            if (forceRestart && _completionBroker.IsCompletionActive(_textView))
            {
                _completionBroker.DismissAllSessions(_textView);
                _activeSession = null;
            }
            else if (_completionBroker.IsCompletionActive(_textView))
            {
                return;
            }

            SnapshotPoint point = _textView.Caret.Position.BufferPosition;
            // Positive tracking makes the trigger point move forward when text is inserted exactly
            // at it, so the session's position keeps up with characters typed at the caret.
            ITrackingPoint trackingPoint = point.Snapshot.CreateTrackingPoint(point, PointTrackingMode.Positive);
            _activeSession = _completionBroker.CreateCompletionSession(_textView, trackingPoint, true);
            // The handlers are attached before Start, because Start can dismiss the session at
            // once, for example when no source offers items. The Dismissed handler then resets the
            // field, which is why it is checked for null afterwards.
            _activeSession!.Dismissed += (_, _) => _activeSession = null;
            _activeSession!.PresenterChanged += (_, _) => ApplyIntelliSenseStyle(_activeSession?.Presenter);
            _activeSession!.Start();
            
            if (_activeSession != null && !_activeSession.IsDismissed)
            {
                // When PrioritizeToolIntelliSense is set, the set whose moniker is exactly
                // "SqlAssistant" is made the visible tab. Otherwise the broker's default set stays
                // selected.
                if (SettingsStore.Current.PrioritizeToolIntelliSense)
                {
                    CompletionSet? toolSet = _activeSession!.CompletionSets.FirstOrDefault(s => string.Equals(s.Moniker, "SqlAssistant", StringComparison.Ordinal));
                    if (toolSet != null)
                    {
                        _activeSession.SelectedCompletionSet = toolSet;
                    }
                }

                ApplyIntelliSenseStyle(_activeSession!.Presenter);
            }
        }

        /// <summary>
        /// Recolors and resizes a completion popup from the current settings. Any exception, such
        /// as an unparsable background value from ColorConverter, is swallowed, and the popup keeps
        /// its default look.
        /// </summary>
        private static void ApplyIntelliSenseStyle(IIntellisensePresenter? presenter)
        {
            if (presenter is null)
            {
                return;
            }
            var settings = SettingsStore.Current;
            bool hasCustomBackground = !string.IsNullOrWhiteSpace(settings.IntelliSenseBackgroundHex);
            // With no custom background, the "Classic" theme, compared without regard to case,
            // leaves the popup untouched. A custom background is applied even under Classic,
            // together with the default colors below.
            if (!hasCustomBackground && string.Equals(settings.IntelliSenseTheme, "Classic", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            try
            {
                UIElement? element = (presenter as IPopupIntellisensePresenter)?.SurfaceElement;
                // Presenters that do not implement IPopupIntellisensePresenter are probed by
                // reflection for a SurfaceElement property. If there is none, or it is not a
                // FrameworkElement, nothing is styled.
                element ??= presenter.GetType().GetProperty("SurfaceElement")?.GetValue(presenter) as UIElement;
                if (element is not FrameworkElement fe)
                {
                    return;
                }

                // Each theme gives background, foreground, border and selection colors. Any other
                // theme name, including "Classic" with a custom background, takes the last tuple.
                var (bg, fg, border, selectionBg) = settings.IntelliSenseTheme switch
                {
                    "Light Clean" => (Color.FromRgb(255, 255, 255), Color.FromRgb(30, 41, 59), Color.FromRgb(203, 213, 225), Color.FromRgb(37, 99, 235)), // #FFFFFF, #1E293B, #CBD5E1, #2563EB
                    "Blue Accent" => (Color.FromRgb(15, 23, 42), Color.FromRgb(226, 232, 240), Color.FromRgb(59, 130, 246), Color.FromRgb(37, 99, 235)),  // #0F172A, #E2E8F0, #3B82F6, #2563EB
                    _ => (Color.FromRgb(30, 30, 46), Color.FromRgb(236, 239, 244), Color.FromRgb(69, 71, 90), Color.FromRgb(124, 58, 237))               // #1E1E2E, #ECEFF4, #45475A, #7C3AED
                };

                // A custom background replaces only bg. Foreground and border are then picked by
                // brightness, while the selection color stays the theme's.
                if (hasCustomBackground)
                {
                    var converted = ColorConverter.ConvertFromString(settings.IntelliSenseBackgroundHex);
                    if (converted is Color customBg)
                    {
                        bg = customBg;
                        // Perceived brightness uses the 0.299/0.587/0.114 weights on a 0–1 scale.
                        // For example, a background of (200, 200, 200) gives (59.8 + 117.4 + 22.8)
                        // / 255 ≈ 0.78, which is above 0.55, so dark text is chosen.
                        double luminance = (0.299 * bg.R + 0.587 * bg.G + 0.114 * bg.B) / 255.0;
                        if (luminance > 0.55)
                        {
                            fg = Color.FromRgb(30, 41, 59);
                            border = Color.FromRgb(148, 163, 184);
                        }
                        else
                        {
                            fg = Color.FromRgb(236, 239, 244);
                            border = Color.FromRgb(71, 85, 105);
                        }
                    }
                }

                SolidColorBrush bgBrush = new(bg);
                SolidColorBrush fgBrush = new(fg);
                SolidColorBrush borderBrush = new(border);
                SolidColorBrush selectionBrush = new(selectionBg);
                // Font sizes outside 9–24 fall back to 12. For example, a setting of 30 gives 12,
                // and 9 stays 9.
                double fontSize = (settings.IntelliSenseFontSize is >= 9 and <= 24) ? settings.IntelliSenseFontSize : 12.0;

                // Descendants that look up these system brush keys as resources find these brushes
                // first, so stock list templates pick up the theme colors and white text on
                // selected rows.
                fe.Resources[SystemColors.WindowBrushKey] = bgBrush;
                fe.Resources[SystemColors.ControlBrushKey] = bgBrush;
                fe.Resources[SystemColors.WindowTextBrushKey] = fgBrush;
                fe.Resources[SystemColors.ControlTextBrushKey] = fgBrush;
                fe.Resources[SystemColors.HighlightBrushKey] = selectionBrush;
                fe.Resources[SystemColors.HighlightTextBrushKey] = Brushes.White;
                fe.Resources[SystemColors.InactiveSelectionHighlightBrushKey] = selectionBrush;
                fe.Resources[SystemColors.InactiveSelectionHighlightTextBrushKey] = Brushes.White;

                // An implicit TextBlock style, keyed by type, covers text blocks created later
                // inside the popup. The inherited foreground and font size below cover other text.
                Style textBlockStyle = new(typeof(TextBlock));
                textBlockStyle.Setters.Add(new Setter(TextBlock.ForegroundProperty, fgBrush));
                textBlockStyle.Setters.Add(new Setter(TextBlock.FontSizeProperty, fontSize));
                fe.Resources[typeof(TextBlock)] = textBlockStyle;
                
                // TextElement foreground and font size are inherited properties, so setting them
                // on the root reaches child text that has no local value.
                TextElement.SetForeground(fe, fgBrush);
                TextElement.SetFontSize(fe, fontSize);

                // The item style is built once per call and shared by every list box that Apply
                // finds.
                var itemStyle = BuildListBoxItemStyle(fgBrush, selectionBrush, fontSize);

                void Apply()
                {
                    if (fe is Control fc)
                    {
                        fc.Background = bgBrush;
                        fc.Foreground = fgBrush;
                        fc.BorderBrush = borderBrush;
                        fc.BorderThickness = new Thickness(1);
                        fc.FontSize = fontSize;
                    }
                    else if (fe is Border fb)
                    {
                        fb.Background = bgBrush;
                        fb.BorderBrush = borderBrush;
                        fb.BorderThickness = new Thickness(1);
                    }
                    else if (fe is Panel fp)
                    {
                        fp.Background = bgBrush;
                    }

                    ApplyStyleToListBoxes(fe, bgBrush, fgBrush, borderBrush, fontSize, itemStyle);
                }

                // Apply is run now, on Loaded if the element is not loaded yet, and again at
                // Loaded dispatcher priority. Inner list boxes may only appear in the visual tree
                // once the popup's templates are applied.
                Apply();

                // The Loaded handler removes itself before applying, so it runs at most once per
                // element.
                if (!fe.IsLoaded)
                {
                    RoutedEventHandler? onLoaded = null;
                    onLoaded = (s, e) =>
                    {
                        fe.Loaded -= onLoaded;
                        Apply();
                    };
                    fe.Loaded += onLoaded;
                }

                fe.Dispatcher.BeginInvoke(new Action(Apply), System.Windows.Threading.DispatcherPriority.Loaded);
            }
            catch
            {
                // Ignore styling failures; keep IntelliSense functional.
            }
        }

        /// <summary>
        /// Builds a ListBoxItem style whose template is a Border holding a ContentPresenter. The
        /// row background and padding come from the item, and row colors are set by triggers
        /// instead of the default item chrome.
        /// </summary>
        private static Style BuildListBoxItemStyle(Brush fg, SolidColorBrush accent, double fontSize)
        {
            // The hover color is the accent at alpha 56 of 255, about 22% opacity. It is frozen
            // because the same brush is shared by every row.
            SolidColorBrush hoverBg = new(Color.FromArgb(56, accent.Color.R, accent.Color.G, accent.Color.B));
            hoverBg.Freeze();

            var itemStyle = new Style(typeof(ListBoxItem))
            {
                Setters =
                {
                    new Setter(Control.ForegroundProperty, fg),
                    new Setter(Control.BackgroundProperty, Brushes.Transparent),
                    new Setter(Control.FontSizeProperty, fontSize),
                    new Setter(Control.PaddingProperty, new Thickness(4, 2, 6, 2))
                }
            };

            // The template binds the Border's Background and Padding to the item, so the triggers
            // below, which set the item's Background, repaint the row.
            var template = new ControlTemplate(typeof(ListBoxItem));

            var border = new FrameworkElementFactory(typeof(Border))
            {
                Name = "Bd"
            };
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            border.SetValue(UIElement.SnapsToDevicePixelsProperty, true);

            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            border.AppendChild(presenter);
            template.VisualTree = border;

            var selectedTrigger = new Trigger
            {
                Property = ListBoxItem.IsSelectedProperty,
                Value = true
            };
            // A selected row gets the accent background, with white set both as the control
            // foreground and as the inherited TextElement foreground for its content.
            selectedTrigger.Setters.Add(new Setter(Control.BackgroundProperty, accent));
            selectedTrigger.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
            selectedTrigger.Setters.Add(new Setter(TextElement.ForegroundProperty, Brushes.White));
            template.Triggers.Add(selectedTrigger);

            // The hover tint applies only to rows that are under the mouse and not selected, so
            // the selected row keeps its accent color.
            var hoverTrigger = new MultiTrigger();
            hoverTrigger.Conditions.Add(new Condition(UIElement.IsMouseOverProperty, true));
            hoverTrigger.Conditions.Add(new Condition(ListBoxItem.IsSelectedProperty, false));
            hoverTrigger.Setters.Add(new Setter(Control.BackgroundProperty, hoverBg));
            template.Triggers.Add(hoverTrigger);

            itemStyle.Setters.Add(new Setter(Control.TemplateProperty, template));
            return itemStyle;
        }

        /// <summary>
        /// Marks list boxes whose event handlers are already attached, so restyling the same popup
        /// does not add them again. The table holds its keys weakly and does not keep list boxes
        /// alive.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ListBox, object> _styledListBoxes = new();

        /// <summary>
        /// Walks the whole visual tree under root depth-first and styles every ListBox it finds,
        /// continuing into each list box's own children.
        /// </summary>
        private static void ApplyStyleToListBoxes(DependencyObject root, Brush bg, Brush fg, Brush border, double fontSize, Style itemStyle)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < childCount; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child is ListBox listBox)
                {
                    listBox.Background = bg;
                    listBox.Foreground = fg;
                    listBox.BorderBrush = border;
                    listBox.FontSize = fontSize;
                    listBox.ItemContainerStyle = itemStyle;

                    // Handlers are added only the first time a list box is seen. After a selection
                    // change, or once item containers are generated, text colors are reapplied at
                    // Render priority, after the containers exist.
                    if (!_styledListBoxes.TryGetValue(listBox, out _))
                    {
                        _styledListBoxes.Add(listBox, null);
                        listBox.SelectionChanged += (s, e) =>
                        {
                            listBox.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                UpdateListBoxItemTextColors(listBox, fg, fontSize);
                            }), System.Windows.Threading.DispatcherPriority.Render);
                        };

                        listBox.ItemContainerGenerator.StatusChanged += (s, e) =>
                        {
                            listBox.Dispatcher.BeginInvoke(new Action(() =>
                            {
                                UpdateListBoxItemTextColors(listBox, fg, fontSize);
                            }), System.Windows.Threading.DispatcherPriority.Render);
                        };
                    }

                    // Re-apply colors immediately after theme/settings change
                    UpdateListBoxItemTextColors(listBox, fg, fontSize);
                    // Colors are set both now and once more at Render priority, because item
                    // containers that are not generated yet have no text blocks to recolor.
                    listBox.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateListBoxItemTextColors(listBox, fg, fontSize);
                    }), System.Windows.Threading.DispatcherPriority.Render);
                }
                // The recursion runs for every child, including a ListBox just styled.
                ApplyStyleToListBoxes(child, bg, fg, border, fontSize, itemStyle);
            }
        }

        /// <summary>
        /// Walks the visual tree and sets every TextBlock to white inside a selected ListBoxItem,
        /// and to normalFg otherwise. The selected state found at an item is passed down to all its
        /// descendants.
        /// </summary>
        private static void UpdateListBoxItemTextColors(DependencyObject root, Brush normalFg, double fontSize, bool isSelected = false)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);

                bool childSelected = isSelected;
                // Reaching a ListBoxItem replaces the inherited flag with that item's own
                // IsSelected, so nested items are judged by their nearest item.
                if (child is ListBoxItem item)
                {
                    childSelected = item.IsSelected;
                }

                // The TextBlock itself and each of its inlines are recolored, since an inline with
                // its own Foreground value would otherwise keep the old color.
                if (child is TextBlock tb)
                {
                    Brush targetBrush = childSelected ? Brushes.White : normalFg;
                    tb.Foreground = targetBrush;
                    tb.FontSize = fontSize;

                    // Update runs (Inlines)
                    foreach (var inline in tb.Inlines)
                    {
                        inline.Foreground = targetBrush;
                    }
                }

                UpdateListBoxItemTextColors(child, normalFg, fontSize, childSelected);
            }
        }

        /// <summary>
        /// Passes the line text left of the caret to SqlSnippetProvider.TryExpand. On a match, it
        /// replaces the last replaceLength characters before the caret with the expansion in one
        /// buffer edit. The caret at column 0 gives false.
        /// </summary>
        private bool TryExpandSnippetAtCaret()
        {
            SnapshotPoint caret = _textView.Caret.Position.BufferPosition;
            ITextSnapshotLine line = caret.GetContainingLine();
            int lineOffset = caret.Position - line.Start.Position;
            if (lineOffset <= 0)
            {
                return false;
            }

            string prefix = line.GetText().Substring(0, lineOffset);
            if (!SqlSnippetProvider.TryExpand(prefix, out int replaceLength, out string expansion))
            {
                return false;
            }

            // The replaced range ends at the caret. For example, with the caret at offset 120 and
            // replaceLength 3, offsets 117–119 are replaced and the text after the caret stays.
            int replaceStart = caret.Position - replaceLength;
            using (ITextEdit edit = _textView.TextBuffer.CreateEdit())
            {
                edit.Replace(replaceStart, replaceLength, expansion);
                edit.Apply();
            }

            return true;
        }

        /// <summary>
        /// Asks SqlCompletionEngine for an EXEC template for the text left of the caret, using the
        /// cached catalog, and replaces that text with the template. It returns false for a caret
        /// at column 0 or an empty result.
        /// </summary>
        private bool TryExpandExecAtCaret()
        {
            SnapshotPoint caret = _textView.Caret.Position.BufferPosition;
            ITextSnapshotLine line = caret.GetContainingLine();
            int lineOffset = caret.Position - line.Start.Position;
            if (lineOffset <= 0)
            {
                return false;
            }

            string lineText = line.GetText().Substring(0, lineOffset);
            // This call may start a catalog load and return whatever is cached now. An expansion
            // that fails for lack of catalog data simply returns false.
            IReadOnlyList<DatabaseObjectInfo> catalogObjects = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            
            string? templateSql = SqlCompletionEngine.TryExpandExecAtLine(lineText, catalogObjects);
            if (string.IsNullOrEmpty(templateSql))
            {
                return false;
            }

            // Only the line from its start to the caret is replaced, so any text after the caret
            // on that line stays after the inserted template.
            using (ITextEdit edit = _textView.TextBuffer.CreateEdit())
            {
                // Replace the line text up to the caret with the generated template
                edit.Replace(line.Start.Position, lineOffset, templateSql);
                edit.Apply();
            }

            return true;
        }

        /// <summary>
        /// Applies only when the character just before the caret is '*'.
        /// SqlCompletionEngine.ExpandWildcard receives the whole document and the caret offset, and
        /// its result replaces the entire buffer.
        /// </summary>
        private bool TryExpandWildcardAtCaret()
        {
            SnapshotPoint caret = _textView.Caret.Position.BufferPosition;
            // The Position == 0 test comes first, so the snapshot is never indexed at -1.
            if (caret.Position == 0 || caret.Snapshot[caret.Position - 1] != '*')
            {
                return false;
            }

            IReadOnlyList<DatabaseObjectInfo> catalogObjects = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            string fullSql = caret.Snapshot.GetText();
            string expanded = SqlCompletionEngine.ExpandWildcard(fullSql, caret.Position, catalogObjects);

            // An empty result, or one identical to the current text, means nothing was expanded,
            // and Tab goes on to Next.
            if (string.IsNullOrEmpty(expanded) || string.Equals(expanded, fullSql, StringComparison.Ordinal))
            {
                return false;
            }

            using (ITextEdit edit = _textView.TextBuffer.CreateEdit())
            {
                edit.Replace(0, caret.Snapshot.Length, expanded);
                edit.Apply();
            }

            return true;
        }

        /// <summary>
        /// Finds the statement that contains the caret, asks for confirmation when the modification
        /// check reports problems, selects the statement, records it in query history with the
        /// active server and database, and then calls the host's execute command. An empty document
        /// or an empty statement does nothing.
        /// </summary>
        private void ExecuteCurrentStatement()
        {
            ITextSnapshot snapshot = _textView.TextSnapshot;
            string sql = snapshot.GetText();
            if (string.IsNullOrWhiteSpace(sql))
            {
                return;
            }

            int caretOffset = _textView.Caret.Position.BufferPosition.Position;
            // The statement around the caret is found by parsing, even if it lacks a trailing
            // semicolon; the caret's line is only the fallback.
            StatementSpan? span = SqlStatementLocator.GetStatementAtOffset(sql, caretOffset, currentLineOnly: false);
            if (span is null || string.IsNullOrWhiteSpace(span.Text))
            {
                return;
            }

            // With EnableSafeUpdatesPrompt off, an empty array skips the prompt, and the statement
            // always runs.
            var violations = SettingsStore.Current.EnableSafeUpdatesPrompt 
                ? SqlStatementLocator.FindUnsafeModifications(span.Text) 
                : Array.Empty<SafeUpdateViolation>();
            if (violations.Count > 0)
            {
                string details = string.Join(Environment.NewLine, violations.Select(v => "- " + v.Message));
                var result = MessageBox.Show(
                    "Safe Updates Warning:" + Environment.NewLine + details + Environment.NewLine + Environment.NewLine + "Execute anyway?",
                    "SQL Assistant - Safe Updates",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning);

                // Any answer other than Yes cancels, so nothing is selected, recorded or executed.
                if (result != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The selection is set to exactly the located statement before the host's execute
            // command is invoked.
            var selectionSpan = new SnapshotSpan(snapshot, span.StartOffset, span.Length);
            _textView.Selection.Select(selectionSpan, isReversed: false);
            (string server, string database) = SsmsHostAdapter.TryGetActiveConnectionInfo();
            // The history entry is added before execution starts, so it is recorded whatever the
            // outcome of the run.
            new QueryHistoryStore().Add(span.Text, server, database);
            SsmsHostAdapter.ExecuteCurrentQueryCommand();
        }

        /// <summary>
        /// Looks up the catalog object under the caret and shows its definition in a dialog. It
        /// returns false, letting go-to-definition reach Next, when the catalog is empty, no object
        /// is found or the definition is blank.
        /// </summary>
        private bool TryShowDefinitionAtCaret()
        {
            var catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            // An empty catalog, which includes one that is still loading, ends the lookup here
            // without parsing the document.
            if (catalog.Count == 0) return false;

            SnapshotPoint caret = _textView.Caret.Position.BufferPosition;
            ITextSnapshot snapshot = caret.Snapshot;
            string sql = snapshot.GetText();

            DatabaseObjectInfo? obj = SqlCompletionEngine.FindObjectAtOffset(sql, caret.Position, catalog).Object;
            if (obj is null) return false;

            // The definition is fetched through the host adapter. A null, empty or whitespace-only
            // result counts as unavailable.
            string definition = SsmsHostAdapter.GetObjectDefinition(obj);
            if (string.IsNullOrWhiteSpace(definition))
            {
                return false;
            }

            // Show popup dialog window with the object's definition
            SqlQuickInfoSource.ShowDefinitionDialog(obj, definition);
            return true;
        }
    }
}
