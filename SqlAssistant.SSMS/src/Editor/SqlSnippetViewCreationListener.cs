/*
 * When an editable view with the text content type is created, its adapter is mapped to the WPF
 * view and a snippet command filter is built with the completion broker. The filter is then added
 * to the view's command chain and keeps the previous handler as its Next.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.TextManager.Interop;
using Microsoft.VisualStudio.Utilities;

namespace SqlAssistant.SSMS.Editor
{
    [Export(typeof(IVsTextViewCreationListener))]
    [Name("SqlAssistantSnippetCommandFilter")]
    [ContentType("text")]
    [TextViewRole(PredefinedTextViewRoles.Editable)]
    internal sealed class SqlSnippetViewCreationListener : IVsTextViewCreationListener
    {
        [Import]
        internal IVsEditorAdaptersFactoryService? EditorAdaptersFactoryService { get; set; }

        [Import]
        internal ICompletionBroker? CompletionBroker { get; set; }

        public void VsTextViewCreated(IVsTextView textViewAdapter)
        {
            var view = EditorAdaptersFactoryService?.GetWpfTextView(textViewAdapter);
            // Without a WPF view or the broker, no filter is added and the view runs unchanged.
            if (view == null || CompletionBroker == null)
            {
                return;
            }

            var filter = new SqlSnippetCommandFilter(view, CompletionBroker);
            // Next is set only when insertion succeeds and returns a handler for the filter to
            // pass commands on to.
            if (textViewAdapter.AddCommandFilter(filter, out var next) == VSConstants.S_OK && next != null)
            {
                filter.Next = next;
            }
        }
    }
}
