using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{          
    /// <summary>
    /// Den nya panelen för Kombodiagram.
    /// </summary>
    public partial class KombodiagramPanel : UserControl
    {
        public KombodiagramPanel()
        {
            InitializeComponent();
        }

        private Valravan.Welvoria.UI.ViewModels.KombodiagramPanelViewModel? Vm => DataContext as Valravan.Welvoria.UI.ViewModels.KombodiagramPanelViewModel;

        /// <summary>
        /// Ctrl+klick på Expandera/kollapsa-knappen för en serie togglar samtliga
        /// serier i kombodiagrammet.
        /// </summary>
        private void SerieExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not KombodiagramSerieItemViewModel item) return;
            // Ctrl sets every series to the opposite of the clicked series' state, so a mixed set
            // becomes uniform. The return keeps the clicked item from being flipped a second time.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                Vm?.SetAllSeriesExpanded(!item.IsExpanded);
                return;
            }
            item.IsExpanded = !item.IsExpanded;
        }

        /// <summary>
        /// Returnerar den bredd panelens innehåll kräver när det mäts utan
        /// begränsning, avrundad uppåt.
        /// </summary>
        public double MeasurePreferredContentWidth()
        {
            // Layout is updated first so pending changes are applied before measuring. Infinite
            // constraints give the content's natural width.
            ContentPanel.UpdateLayout();
            ContentPanel.Measure(new System.Windows.Size(double.PositiveInfinity, double.PositiveInfinity));

            // Rounding up keeps a fractional width such as 312.4 from clipping when it is used as
            // a size: it becomes 313.
            return System.Math.Ceiling(ContentPanel.DesiredSize.Width);
        }
    }
}
