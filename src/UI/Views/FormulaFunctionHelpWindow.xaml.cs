/*
 * A help window that shows either one function's documentation or a formula-handling guide,
 * switching between them by changing which content panel is visible. ShowFunction fills fixed text
 * blocks from a FunctionDoc. ShowFormulaHandlingGuide rebuilds the guide panel in code from the
 * FormulaLanguageReference sections. In function mode a guide link opens the guide view, and the
 * window handles its own title-bar dragging and close button.
 */
using System.Windows;
using System.Windows.Media;
using Valravan.Welvoria.Domain.Planning.FormulaModel;

namespace Valravan.Welvoria.UI.Views
{
    public partial class FormulaFunctionHelpWindow : Window
    {
        /// <summary>
        /// These static brushes are shared by every window instance and by every text block that
        /// BuildGuideContent creates.
        /// </summary>
        private static readonly Brush HeadingBrush = new SolidColorBrush(Color.FromRgb(0x1E, 0x3A, 0x5F));
        private static readonly Brush BodyBrush = new SolidColorBrush(Color.FromRgb(0x21, 0x21, 0x21));
        private static readonly Brush TipBrush = new SolidColorBrush(Color.FromRgb(0x55, 0x55, 0x55));

        public FormulaFunctionHelpWindow()
        {
            InitializeComponent();
            // Freezing makes the shared brushes read-only, so no window can change colours that
            // the other windows also use.
            HeadingBrush.Freeze();
            BodyBrush.Freeze();
            TipBrush.Freeze();
        }

        public void ShowFunction(FunctionDoc doc)
        {
            Title = doc.HelpTitle;
            TitleBlock.Text = doc.HelpTitle;
            SyntaxBlock.Text = doc.Syntax;
            DescriptionBlock.Text = doc.Description;

            // A null or empty example still shows the example header and border, with placeholder
            // text in place of an example.
            if (!string.IsNullOrEmpty(doc.Example))
            {
                ExampleBlock.Text = doc.Example;
                ExampleHeader.Visibility = System.Windows.Visibility.Visible;
                ExampleBorder.Visibility = System.Windows.Visibility.Visible;
            }
            else
            {
                ExampleBlock.Text = "(Inget exempel)";
                ExampleHeader.Visibility = System.Windows.Visibility.Visible;
                ExampleBorder.Visibility = System.Windows.Visibility.Visible;
            }

            // In function mode the function panel is shown and the guide is hidden, while the
            // guide link stays visible so the guide can be opened from here.
            FunctionContentPanel.Visibility = System.Windows.Visibility.Visible;
            GuideContentPanel.Visibility = System.Windows.Visibility.Collapsed;
            GuideLinkBlock.Visibility = System.Windows.Visibility.Visible;
        }

        public void ShowFormulaHandlingGuide()
        {
            Title = "Så här hanterar du formler";
            TitleBlock.Text = "Så här hanterar du formler";
            BuildGuideContent();

            // In guide mode the guide link is hidden, because its target is already on screen.
            FunctionContentPanel.Visibility = System.Windows.Visibility.Collapsed;
            GuideContentPanel.Visibility = System.Windows.Visibility.Visible;
            GuideLinkBlock.Visibility = System.Windows.Visibility.Collapsed;
        }

        private void BuildGuideContent()
        {
            // Clearing first stops repeated calls from stacking duplicate copies of the guide.
            GuideContentPanel.Children.Clear();

            foreach (FormulaLanguageReference.FormulaGuideSection section in FormulaLanguageReference.FormulaHandlingGuideSections)
            {
                // Only the first heading finds the panel empty and gets a top margin of 0. By the
                // second section a heading and a body block already exist, so its heading gets 14.
                int topSpacing = GuideContentPanel.Children.Count == 0 ? 0 : 14;
                GuideContentPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = section.Heading,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 16,
                    FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = HeadingBrush,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, topSpacing, 0, 4)
                });
                GuideContentPanel.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = section.Body,
                    FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                    FontSize = 13,
                    FontWeight = System.Windows.FontWeights.Normal,
                    Foreground = BodyBrush,
                    TextWrapping = System.Windows.TextWrapping.Wrap,
                    Margin = new System.Windows.Thickness(0, 0, 0, 0)
                });
            }

            // The tip always comes last with a top margin of 14, and it appears alone when there
            // are no sections.
            GuideContentPanel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Tips: klicka på ett funktionsnamn i listan till vänster för beskrivning och exempel.",
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI"),
                FontSize = 12,
                FontStyle = System.Windows.FontStyles.Italic,
                Foreground = TipBrush,
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 14, 0, 0)
            });
        }

        private void GuideLink_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            ShowFormulaHandlingGuide();
            // Marking the event handled stops it from routing further up the element tree.
            e.Handled = true;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // DragMove moves the window while the title bar is dragged, and it is called only for
            // the left button.
            if (e.ChangedButton == System.Windows.Input.MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Close();
        }
    }
}
