/*
 * Underlines code-analysis issues in text buffers. The MEF-exported provider creates a tagger for
 * each request. In GetTags, the tagger runs SqlCodeAnalyzer over the whole snapshot text and turns
 * each issue that overlaps the requested spans into an error tag. Any edit to the buffer raises
 * TagsChanged for the entire snapshot so the editor asks for tags again, and Dispose detaches that
 * handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.Utilities;
using SqlAssistant.Core.Analysis;
using SqlAssistant.Core.Settings;

namespace SqlAssistant.SSMS.Editor
{
    [Export(typeof(ITaggerProvider))]
    [ContentType("text")]
    [TagType(typeof(IErrorTag))]
    internal sealed class SqlCodeAnalysisTaggerProvider : ITaggerProvider
    {
        public ITagger<T> CreateTagger<T>(ITextBuffer buffer) where T : ITag
        {
            // The as cast gives null for a tag type T that this tagger cannot be cast to.
            return new SqlCodeAnalysisTagger(buffer) as ITagger<T>;
        }
    }

    internal sealed class SqlCodeAnalysisTagger : ITagger<IErrorTag>, IDisposable
    {
        private readonly ITextBuffer _buffer;

        public event EventHandler<SnapshotSpanEventArgs> TagsChanged;

        public SqlCodeAnalysisTagger(ITextBuffer buffer)
        {
            _buffer = buffer;
            _buffer.Changed += OnBufferChanged;
        }

        private void OnBufferChanged(object sender, TextContentChangedEventArgs e)
        {
            var snapshot = _buffer.CurrentSnapshot;
            // The whole snapshot is reported because an edit anywhere can add, move or remove
            // issues elsewhere in the text.
            TagsChanged?.Invoke(this, new SnapshotSpanEventArgs(new SnapshotSpan(snapshot, 0, snapshot.Length)));
        }

        public IEnumerable<ITagSpan<IErrorTag>> GetTags(NormalizedSnapshotSpanCollection spans)
        {
            // The setting is read on every call, so toggling code analysis takes effect at the
            // next tag request.
            if (spans.Count == 0 || !SettingsStore.Current.EnableCodeAnalysis)
            {
                yield break;
            }

            var snapshot = spans[0].Snapshot;
            string sql = snapshot.GetText();
            var issues = SqlCodeAnalyzer.Analyze(sql);

            foreach (var issue in issues)
            {
                // Issues starting before the text or at or past its end are dropped, because no
                // valid span can be built for them.
                if (issue.StartOffset < 0 || issue.StartOffset >= snapshot.Length)
                {
                    continue;
                }

                // The length is clamped to at least 1 so zero-length issues stay visible, and to
                // at most the remaining text; e.g. snapshot length 10, start 8, length 5 gives 2,
                // and length 0 gives 1.
                int length = Math.Min(Math.Max(1, issue.Length), snapshot.Length - issue.StartOffset);
                var issueSpan = new SnapshotSpan(snapshot, issue.StartOffset, length);
                if (!spans.IntersectsWith(issueSpan))
                {
                    continue;
                }

                // These predefined error type names choose the squiggle style.
                string errorType = issue.Severity switch
                {
                    IssueSeverity.Error => "syntax error",
                    IssueSeverity.Warning => "compiler warning",
                    _ => "suggestion"
                };

                // The tooltip text is prefixed with the rule id in brackets.
                yield return new TagSpan<IErrorTag>(issueSpan, new ErrorTag(errorType, "[" + issue.RuleId + "] " + issue.Message));
            }
        }

        public void Dispose()
        {
            _buffer.Changed -= OnBufferChanged;
        }
    }
}
