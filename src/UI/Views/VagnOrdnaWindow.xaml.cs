/*
 * A plain window that the user drags by its custom title bar with the left button and closes with
 * its own close button.
 */
using System.Windows;
using System.Windows.Input;

namespace Valravan.Welvoria.UI.Views
{
    public partial class VagnOrdnaWindow : Window
    {
        public VagnOrdnaWindow()
        {
            InitializeComponent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // DragMove requires the left mouse button to be down, which is why the button is
                // checked first.
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
