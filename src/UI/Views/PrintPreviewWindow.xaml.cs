/*
 * Shows a FixedDocument in the Viewer control and rebuilds it from a factory whenever the page
 * orientation changes. The constructor stores the factory and builds the first document. When the
 * viewer loads, the code walks its visual tree to find the toolbar, hides the built-in Print and
 * Copy buttons, and inserts its own print button and two orientation toggles at the front. Both
 * the inserted button and any Print command executed in the window lead to OpenPrintSettings,
 * which passes the current document and orientation to a modal settings dialog. _isLandscape is
 * the shared state that the toggles, the factory and the dialog all read.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Linq;
using System.Windows.Shapes;

namespace Valravan.Welvoria.UI.Views
{
    public partial class PrintPreviewWindow : Window
    {
        /// <summary>
        /// The factory is called in the constructor and again on every orientation change, and its
        /// result replaces the viewer's document, so no pages are kept between orientations.
        /// </summary>
        private readonly Func<bool, FixedDocument> _docFactory; // bool = isLandscape
        private bool _isLandscape;
        /// <summary>
        /// Both toggles stay null until Viewer_Loaded finds a toolbar, which is why
        /// SyncOrientationButtons checks them for null.
        /// </summary>
        private ToggleButton _portraitBtn;
        private ToggleButton _landscapeBtn;

        public PrintPreviewWindow(Func<bool, FixedDocument> docFactory, string documentTitle,
                                  bool defaultLandscape = false)
        {
            InitializeComponent();

            _docFactory  = docFactory;
            _isLandscape = defaultLandscape;

            Title = "Förhandsvisning — " + documentTitle;

            // PreviewExecuted tunnels from the window down to the command target, so this handler
            // sees Print before the viewer's own command handling does.
            CommandManager.AddPreviewExecutedHandler(this,
                new ExecutedRoutedEventHandler(OnAnyPreviewExecuted));

            // The first document is built before the window is shown, in the orientation passed to
            // the constructor.
            Viewer.Document = _docFactory(_isLandscape);
        }

        private void Viewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Only the first ToolBar met in depth-first order is changed. If there is none, steps
            // 1 and 2 are skipped, but the find toolbar is still collapsed.
            ToolBar toolBar = GetAllVisualDescendants(Viewer).OfType<ToolBar>().FirstOrDefault();
            if (toolBar != null)
            {
                // 1) Remove standard print and copy buttons
                foreach (DependencyObject child in GetAllVisualDescendants(toolBar))
                {
                    if (child is Button btn)
                    {
                        // Buttons are matched by their Command, not by their content.
                        if (btn.Command == ApplicationCommands.Print || btn.Command == ApplicationCommands.Copy)
                        {
                             btn.Visibility = Visibility.Collapsed;
                        }
                    }
                }

                // 2) Build five items for the leftmost group (each is inserted at index 0, so in reverse order)
                // Target order (left to right):
                // [Skriv ut] | [Stående] [Liggande] |

                _portraitBtn  = CreateOrientationToggle(false);
                _landscapeBtn = CreateOrientationToggle(true);
                Button printBtn = CreatePrintButton();

                toolBar.Items.Insert(0, new Separator());
                toolBar.Items.Insert(0, _landscapeBtn);
                toolBar.Items.Insert(0, _portraitBtn);
                toolBar.Items.Insert(0, new Separator());
                toolBar.Items.Insert(0, printBtn);

                // New toggles start unchecked, so this checks the one that matches the current
                // orientation.
                SyncOrientationButtons();
            }

            // 3) Collapse the native "Sök efter..." Find Toolbar.
            // We find it by its class name.
            foreach (DependencyObject child in GetAllVisualDescendants(Viewer))
            {
                if (child is FrameworkElement fe)
                {
                    string typeName = fe.GetType().Name;
                    if (typeName == "FindToolBar" || typeName == "FindToolBarHost")
                    {
                        fe.Visibility = Visibility.Collapsed;
                    }
                }
            }
        }

        private Button CreatePrintButton()
        {
            var text = new TextBlock
            {
                FontFamily          = new FontFamily("Segoe MDL2 Assets"),
                FontSize            = 14,
                Text                = "\uE749", // Print
                VerticalAlignment   = VerticalAlignment.Center,
                Margin              = new Thickness(0, 0, 5, 0)
            };
            var label = new TextBlock
            {
                Text              = "Skriv ut…",
                FontSize          = 12,
                VerticalAlignment = VerticalAlignment.Center
            };

            var sp = new StackPanel { Orientation = Orientation.Horizontal };
            sp.Children.Add(text);
            sp.Children.Add(label);

            var btn = new Button
            {
                Content  = sp,
                ToolTip  = "Skriv ut (Ctrl+P)",
                Padding  = new Thickness(8, 2, 8, 2)
            };
            // Takes the same path as an intercepted Print command, so both open the same dialog.
            btn.Click += (_, _) => OpenPrintSettings();
            return btn;
        }

        private ToggleButton CreateOrientationToggle(bool landscape)
        {
            double w = landscape ? 14 : 9;
            double h = landscape ? 9  : 14;
            
            var canvas = new Canvas { Width = 16, Height = 16 };
            var iconRect = new Rectangle
            {
                Width = w,
                Height = h,
                StrokeThickness = 1.5,
                Fill = Brushes.Transparent
            };
            
            // The outline's stroke follows the Foreground of the nearest ToggleButton ancestor, so
            // the icon takes on the button's text colour in every state.
            iconRect.SetBinding(Shape.StrokeProperty, new System.Windows.Data.Binding("Foreground")
            {
                RelativeSource = new System.Windows.Data.RelativeSource(
                    System.Windows.Data.RelativeSourceMode.FindAncestor,
                    typeof(ToggleButton), 1)
            });
            
            Canvas.SetLeft(iconRect, (16 - w) / 2);
            Canvas.SetTop(iconRect, (16 - h) / 2);
            canvas.Children.Add(iconRect);

            var btn = new ToggleButton
            {
                Content = canvas,
                ToolTip = landscape ? "Liggande" : "Stående",
                Padding = new Thickness(4, 2, 4, 2)
            };

            // Each toggle always asks for its own fixed orientation, whatever IsChecked has become
            // after the click.
            btn.Click += (_, _) => SetOrientation(landscape);
            return btn;
        }

        private void SetOrientation(bool landscape)
        {
            // Skips a rebuild when the requested orientation is already active.
            if (landscape == _isLandscape) return;
            _isLandscape  = landscape;

            SyncOrientationButtons();
            // The factory builds a fresh document for the new orientation, and it replaces the one
            // on screen.
            Viewer.Document = _docFactory(_isLandscape);
        }

        private void SyncOrientationButtons()
        {
            if (_portraitBtn  != null) _portraitBtn.IsChecked  = !_isLandscape;
            if (_landscapeBtn != null) _landscapeBtn.IsChecked =  _isLandscape;
        }

        private void OnAnyPreviewExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command == ApplicationCommands.Print)
            {
                // Marking the event handled stops the viewer's own Print handling from running as
                // well.
                e.Handled = true;
                // Dispatch asynchronously to avoid reentrant command execution
                Dispatcher.BeginInvoke(new Action(OpenPrintSettings));
            }
        }

        private void OpenPrintSettings()
        {
            // The cast holds because the only documents ever assigned to Viewer come from the
            // FixedDocument factory.
            var dlg = new SimplePrintSettingsWindow(
                (FixedDocument)Viewer.Document, _isLandscape)
            {
                Owner = this
            };
            dlg.ShowDialog();
        }

        /// <summary>
        /// Lazily yields every descendant in depth-first pre-order, visiting each child before that
        /// child's own children. The parent itself is not yielded.
        /// </summary>
        private static IEnumerable<DependencyObject> GetAllVisualDescendants(DependencyObject parent)
        {
            int count = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                yield return child;
                foreach (var descendant in GetAllVisualDescendants(child))
                    yield return descendant;
            }
        }
    }
}
