/*
 * Feeds SQL Assistant rows into the editor's completion popup. For each session,
 * SqlCompletionSource passes the full buffer text, the caret offset and the catalog returned by
 * SsmsHostAdapter to SqlCompletionEngine. It wraps every result as a Completion with a
 * coloured-square icon and inserts one set at the front of the session's sets, optionally clearing
 * the others first. The set's span covers the identifier being typed, and
 * SqlAssistantCompletionSet filters and selects against that span's current text, matching a
 * prefix, the part after the first dot, or any substring.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.Windows.Media;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Utilities;
using SqlAssistant.Core.Completion;
using SqlAssistant.Core.Models;
using SqlAssistant.Core.Settings;

namespace SqlAssistant.SSMS.Editor
{
    [Export(typeof(ICompletionSourceProvider))]
    [ContentType("text")]
    [Name("SqlAssistantCompletionSource")]
    internal sealed class SqlCompletionSourceProvider : ICompletionSourceProvider
    {
        [Import]
        internal ITextStructureNavigatorSelectorService NavigatorService { get; set; }

        public ICompletionSource TryCreateCompletionSource(ITextBuffer textBuffer)
        {
            return new SqlCompletionSource(textBuffer, NavigatorService);
        }
    }

    internal sealed class SqlCompletionSource : ICompletionSource, IDisposable
    {
        private readonly ITextBuffer _textBuffer;
        private readonly ITextStructureNavigatorSelectorService _navigatorService;

        public SqlCompletionSource(ITextBuffer textBuffer, ITextStructureNavigatorSelectorService navigatorService)
        {
            _textBuffer = textBuffer;
            _navigatorService = navigatorService;
        }

        public void AugmentCompletionSession(ICompletionSession session, IList<CompletionSet> completionSets)
        {
            // GetTriggerPoint returns null when the trigger point cannot be mapped into this
            // buffer's current snapshot; no set is added then.
            var point = session.GetTriggerPoint(_textBuffer.CurrentSnapshot);
            if (point == null)
            {
                return;
            }

            var snapshot = point.Value.Snapshot;
            int caret = point.Value.Position;
            string text = snapshot.GetText();

            var catalog = SsmsHostAdapter.GetCachedCatalogOrTriggerLoad();
            // The engine receives the whole document and an absolute offset, not just the current
            // line.
            var items = SqlCompletionEngine.GetCompletions(text, caret, catalog);

            // With no results the method returns before the clearing step, so other providers'
            // sets survive even when PrioritizeToolIntelliSense is on.
            if (items.Count == 0)
            {
                return;
            }

            var completions = new List<Completion>(items.Count);
            foreach (var item in items)
            {
                var icon = GetIconForItem(item);
                // The item kind's name becomes the icon's automation text.
                completions.Add(new Completion(item.Label, item.InsertText, item.Detail, icon, item.Kind.ToString()));
            }

            // PrioritizeToolIntelliSense clears every CompletionSet the host
            // (and other providers) already added, so the popup carries only
            // SqlAssistant rows and appears at the top.
            if (SettingsStore.Current.PrioritizeToolIntelliSense)
            {
                completionSets.Clear();
            }

            var applicableTo = FindTokenSpanAtPosition(point.Value);
            // Inserting at index 0 makes this set the first tab even when other sets remain.
            completionSets.Insert(0, new SqlAssistantCompletionSet(
                "SqlAssistant",
                "SQL Assistant",
                applicableTo,
                completions,
                null));
        }

        /// <summary>
        /// Walks back from the caret over letters, digits and underscores on the same line to find
        /// where the current word starts. For example, with "SELECT dbo.Stu" and the caret at the
        /// end, the walk stops at the dot, so the span covers "Stu". EdgeInclusive lets the span
        /// grow as the user keeps typing at its end.
        /// </summary>
        private static ITrackingSpan FindTokenSpanAtPosition(SnapshotPoint point)
        {
            var snapshot = point.Snapshot;
            var line = point.GetContainingLine();
            int start = line.Start.Position;
            int current = point.Position;
            int tokenStart = current;

            // The walk is bounded by the line start, so it never crosses a line break; a caret at
            // column 0 yields an empty span.
            for (int i = current; i > start; i--)
            {
                char c = snapshot[i - 1];
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    break;
                }
                tokenStart = i - 1;
            }

            return snapshot.CreateTrackingSpan(tokenStart, current - tokenStart, SpanTrackingMode.EdgeInclusive);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Icons are built once per key and shared by every completion source instance.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> _iconCache
            = new Dictionary<string, ImageSource>(StringComparer.Ordinal);

        private static ImageSource GetIconForItem(CompletionItem item)
        {
            // Items whose Detail is "Schema" get their own colour whatever their Kind is.
            string key = string.Equals(item.Detail, "Schema", StringComparison.Ordinal)
                ? "Schema"
                : item.Kind.ToString();

            if (_iconCache.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var color = key switch
            {
                "Schema" => Color.FromRgb(0x7C, 0x3A, 0xED), // purple
                "Table" => Color.FromRgb(0x25, 0x63, 0xEB),  // blue
                "View" => Color.FromRgb(0x08, 0x91, 0xB2),     // teal
                "Column" => Color.FromRgb(0x16, 0xA3, 0x4A),  // green
                "Procedure" => Color.FromRgb(0xEA, 0x58, 0x0C),// orange
                "Snippet" => Color.FromRgb(0xD9, 0x77, 0x06),  // amber
                "JoinCondition" => Color.FromRgb(0x4F, 0x46, 0xE5), // indigo
                _ => Color.FromRgb(0x64, 0x74, 0x8B)          // slate
            };

            // A 12x12 square with rounded corners, inset by 1, filled with the kind's colour and
            // given a faint translucent white outline.
            var drawing = new GeometryDrawing(
                new SolidColorBrush(color),
                new Pen(new SolidColorBrush(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF)), 0.8),
                new RectangleGeometry(new System.Windows.Rect(1, 1, 12, 12), 3, 3));
            // Freezing makes the drawing and image immutable, so the cached instances can be
            // shared across popups and threads.
            drawing.Freeze();
            var image = new DrawingImage(drawing);
            image.Freeze();
            _iconCache[key] = image;
            return image;
        }
    }

    /// <summary>
    /// A prefix filter that also matches the table part of a qualified name
    /// (typing "stu" shows [dbo].[Student]; typing "dbo" still works).
    /// </summary>
    internal sealed class SqlAssistantCompletionSet : CompletionSet
    {
        public SqlAssistantCompletionSet(
            string moniker,
            string displayName,
            ITrackingSpan applicableTo,
            IEnumerable<Completion> completions,
            IEnumerable<Completion> completionBuilders)
            : base(moniker, displayName, applicableTo, completions, completionBuilders)
        {
        }

        public override void Filter()
        {
            // If Completions is not a filterable collection, the base class's filtering is used
            // unchanged.
            if (!(Completions is FilteredObservableCollection<Completion> filtered))
            {
                base.Filter();
                return;
            }

            var snapshot = ApplicableTo.TextBuffer.CurrentSnapshot;
            string filterText = ApplicableTo.GetText(snapshot);
            // An empty typed word shows every row.
            if (string.IsNullOrEmpty(filterText))
            {
                filtered.Filter(_ => true);
                return;
            }

            filtered.Filter(c => Matches(c, filterText));
        }

        public override void SelectBestMatch()
        {
            var snapshot = ApplicableTo.TextBuffer.CurrentSnapshot;
            string filterText = ApplicableTo.GetText(snapshot);
            if (string.IsNullOrEmpty(filterText))
            {
                base.SelectBestMatch();
                return;
            }

            // The first prefix match ends the scan at once. Otherwise the first row that matches
            // on the part after the dot or on a substring is kept while scanning continues. For
            // example, with filter "stu" and rows "dbo.Student" then "Student", "dbo.Student" is
            // held first and then replaced by "Student".
            Completion best = null;
            foreach (var c in Completions)
            {
                if (c.DisplayText.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
                {
                    best = c;
                    break;
                }

                if (best == null && Matches(c, filterText))
                {
                    best = c;
                }
            }

            if (best != null)
            {
                // isUnique is true only when Completions holds exactly one item.
                SelectionStatus = new CompletionSelectionStatus(best, isSelected: true, isUnique: Completions.Count == 1);
                return;
            }

            base.SelectBestMatch();
        }

        private static bool Matches(Completion completion, string filterText)
        {
            string display = completion.DisplayText;
            if (display.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Only the text after the first dot is tried, so with "dbo.Student" and filter "stu"
            // the tail "Student" matches.
            int dot = display.IndexOf('.');
            if (dot >= 0 && dot + 1 < display.Length)
            {
                string tail = display.Substring(dot + 1);
                if (tail.StartsWith(filterText, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            // The last fallback matches anywhere in the text, case-insensitively; e.g. "dent"
            // matches "Student".
            return display.IndexOf(filterText, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
