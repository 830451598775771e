/*
 * Supplies the banner margin for editor views: the editor's composition container finds this
 * exported factory and calls CreateMargin for each document view, and the margin goes in the top
 * container ahead of its other margins. Views that prohibit user input get no margin, and neither
 * do views that match neither SQL test, so only those views reach ServerBannerMargin.
 */
using System;
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Utilities;

namespace SqlAssistant.SSMS.Editor
{
    [Export(typeof(IWpfTextViewMarginProvider))]
    [Name("SqlAssistantServerBanner")]
    [Order(Before = PredefinedMarginNames.Top)]
    [MarginContainer(PredefinedMarginNames.Top)]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Document)]
    internal sealed class ServerBannerMarginProvider : IWpfTextViewMarginProvider
    {
        [Import]
        internal ITextDocumentFactoryService? DocumentFactory { get; set; }

        public IWpfTextViewMargin? CreateMargin(IWpfTextViewHost wpfTextViewHost, IWpfTextViewMargin marginContainer)
        {
            var textView = wpfTextViewHost.TextView;
            if (textView.Options.GetOptionValue(DefaultTextViewOptions.ViewProhibitUserInputId))
            {
                return null;
            }

            ITextDocument? document = null;
            // False when the factory import is absent, the buffer has no document, or the path is
            // blank.
            var isSqlFile = DocumentFactory != null &&
                            DocumentFactory.TryGetTextDocument(textView.TextBuffer, out document) &&
                            !string.IsNullOrWhiteSpace(document?.FilePath) &&
                            document.FilePath.EndsWith(".sql", StringComparison.OrdinalIgnoreCase);

            // Matches "SQL" anywhere in the type name, in any case.
            var contentTypeMatches = textView.TextBuffer.ContentType?.TypeName is { } typeName &&
                                     typeName.IndexOf("SQL", StringComparison.OrdinalIgnoreCase) >= 0;

            if (!isSqlFile && !contentTypeMatches)
            {
                return null;
            }

            // DocumentFactory can still be null here when only the content type matched.
            return new ServerBannerMargin(textView, DocumentFactory);
        }
    }
}
