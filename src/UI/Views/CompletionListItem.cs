/*
 * Wraps a formula completion item for display in a list, passing its two texts straight through
 * and mapping its kind to an icon glyph string.
 */
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views
{
    internal class CompletionListItem
    {
        public FormulaCompletionItem Source { get; }

        public string DisplayText => Source.DisplayText;

        public string SecondaryText => Source.SecondaryText;

        public string KindIcon
        {
            get
            {
                // Row, SheetType and Function each get their own glyph, and any other kind gets an
                // empty string.
                switch (Source.Kind)
                {
                    case CompletionKind.Row: return "\uE8A5";
                    case CompletionKind.SheetType: return "\uE8F1";
                    case CompletionKind.Function: return "\uE943";
                    default: return "";
                }
            }
        }

        public CompletionListItem(FormulaCompletionItem source)
        {
            Source = source;
        }
    }
}
