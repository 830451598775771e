/*
 * Registers through MEF a Quick Info source provider for text buffers, ordered before the default
 * Quick Info presenter; each call returns a new SqlQuickInfoSource bound to the given buffer.
 */
using System.ComponentModel.Composition;
using Microsoft.VisualStudio.Language.Intellisense;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Utilities;
using SqlAssistant.Core.Models;

namespace SqlAssistant.SSMS.Editor
{
    [Export(typeof(IAsyncQuickInfoSourceProvider))]
    [ContentType("text")]
    [Name("SqlAssistantQuickInfo")]
    [Order(Before = "Default Quick Info Presenter")]
    internal sealed class SqlQuickInfoSourceProvider : IAsyncQuickInfoSourceProvider
    {
        public IAsyncQuickInfoSource TryCreateQuickInfoSource(ITextBuffer textBuffer)
        {
            return new SqlQuickInfoSource(textBuffer);
        }
    }
}
