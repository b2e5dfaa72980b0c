using System;
using System.Windows;
using System.Windows.Controls;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Panel till överblickens snabbdiagram.
    /// </summary>
    public partial class SnabbdiagramPanel : UserControl
    {
        public SnabbdiagramPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Panelens naturliga bredd i pixlar, mätt utan begränsning och
        /// avrundad uppåt.
        /// </summary>
        public double MeasurePreferredContentWidth()
        {
            // Flushes pending layout so the measurement includes recent content changes.
            ContentPanel.UpdateLayout();
            ContentPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            // Rounded up so a width like 312.4 becomes 313 and the content is not clipped.
            return Math.Ceiling(ContentPanel.DesiredSize.Width);
        }
    }
}
