using Valravan.Welvoria.Domain.Planning.FormulaModel;
using System.Windows;
using PopupControl = System.Windows.Controls.Primitives.Popup;
using PlacementMode = System.Windows.Controls.Primitives.PlacementMode;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Non-focusable popup with list of functions + syntax, positioned to the right of
    /// the autocomplete popup. Keyboard input stays in the TextBox.
    /// </summary>
    public partial class FormulaReferencePopup : PopupControl
    {
        /// <summary>
        /// Syntax text and the function list are static reference data, filled once here.
        /// </summary>
        public FormulaReferencePopup()
        {
            InitializeComponent();

            SyntaxBlock.Text = FormulaLanguageReference.SyntaxReference;
            FunctionList.ItemsSource = FormulaLanguageReference.Functions;
        }

        /// <summary>Position this popup to the right of the given popup.</summary>
        public void ShowNextTo(PopupControl autoCompletePopup)
        {
            // Anchors to the other popup's Child, the element shown on screen; the 4-pixel offset
            // leaves a gap between them.
            PlacementTarget = autoCompletePopup.Child;
            Placement = PlacementMode.Right;
            HorizontalOffset = 4;
            VerticalOffset = 0;
            IsOpen = true;
        }

        /// <summary>Hide this popup.</summary>
        public void Hide()
        {
            IsOpen = false;
            // Clears details so a reopened popup starts with just the list.
            ClearFunctionDetail();
        }

        /// <summary>Show details for a function by name in the detail panel.</summary>
        public void ShowFunctionDetail(string functionName)
        {
            FunctionDoc doc = FormulaLanguageReference.FindByName(functionName);
            if (doc == null)
            {
                // An unknown name hides the panel rather than leaving the previous function's
                // details.
                ClearFunctionDetail();
                return;
            }
            FuncNameBlock.Text = doc.HelpTitle;
            FuncSyntaxBlock.Text = doc.Syntax;
            FuncDescBlock.Text = doc.Description;

            if (!string.IsNullOrEmpty(doc.Example))
            {
                FuncExampleBlock.Text = doc.Example;
                FuncExamplePanel.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                // Unlike the help window, a missing example collapses the whole section.
                FuncExamplePanel.Visibility = System.Windows.Visibility.Collapsed;
            }

            FunctionDetailPanel.Visibility = System.Windows.Visibility.Visible;
        }

        /// <summary>Hide function detail panel.</summary>
        public void ClearFunctionDetail() => FunctionDetailPanel.Visibility = System.Windows.Visibility.Collapsed;
    }
}
