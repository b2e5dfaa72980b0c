/*
 * Code-behind for a panel that lists EgenRapportRadItemViewModel rows from an
 * EgenRapportPanelViewModel. It handles selection, focus, expand and collapse, and drag-to-reorder
 * by forwarding to the view models. Each handler finds its row through the sender's DataContext. A
 * drag stores the press point and the row in fields on PreviewMouseLeftButtonDown, and MouseMove
 * starts DoDragDrop once the pointer has moved far enough. The drop on a target row turns both
 * rows into indices in Vm.Rader and passes them to MoveRad.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Inbäddad panel för "Egen rapport"-läget. Kommunicerar med sin
    /// EgenRapportPanelViewModel via DataContext.
    /// </summary>
    public partial class EgenRapportPanel : UserControl
    {
        public EgenRapportPanel()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Naturlig bredd för innehållet, mätt utan bredd- eller höjdtak.
        /// </summary>
        public double MeasurePreferredContentWidth()
        {
            ContentPanel.UpdateLayout();
            // Infinite constraints give the natural width, and Ceiling rounds up any fractional
            // part.
            ContentPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Ceiling(ContentPanel.DesiredSize.Width);
        }

        /// <summary>
        /// This is null whenever DataContext is of another type, which is why every use checks for
        /// null.
        /// </summary>
        private EgenRapportPanelViewModel Vm => DataContext as EgenRapportPanelViewModel;

        /// <summary>
        /// Rullar in den valda raden i synfältet när layouten har hunnit uppdateras.
        /// </summary>
        public void ScrollSelectedBrickIntoView()
        {
            var vm = Vm;
            if (vm == null) return;

            var selected = vm.SelectedRad;
            if (selected == null) return;

            // Background priority runs after pending layout work, so the row's element exists in
            // the visual tree when the search runs. The row is captured now, so a later change of
            // selection does not change which row is scrolled to.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (FindElementWithDataContext(RaderList, selected) is { } raderElement)
                    raderElement.BringIntoView();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// Djupet-först-sökning i det visuella trädet efter ett element vars DataContext är exakt instansen.
        /// </summary>
        private static FrameworkElement FindElementWithDataContext(DependencyObject root, object dataContext)
        {
            var count = VisualTreeHelper.GetChildrenCount(root);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                // Because DataContext is inherited, a row's whole subtree shares the instance, and
                // checking each child before descending returns the outermost element of that
                // subtree.
                if (child is FrameworkElement fe && ReferenceEquals(fe.DataContext, dataContext))
                    return fe;
                if (FindElementWithDataContext(child, dataContext) is { } descendant)
                    return descendant;
            }
            return null;
        }

        // --- Val / mus ------------------------------------------------------------

        private void RadBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not EgenRapportRadItemViewModel rad) return;
            Vm?.SelectRadFromBrickaClick(rad);
        }

        private void SektionRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not EgenRapportRadItemViewModel rad) return;

            // The row switches kind before focus moves into it.
            rad.IsRubrikKind = true;
            FocusFirstTextBoxDescendant(fe);
        }

        private void EgnaIndataRow_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not EgenRapportRadItemViewModel rad) return;

            rad.IsEgnaIndataKind = true;
            FocusFirstTextBoxDescendant(fe);
        }

        private static bool FocusFirstTextBoxDescendant(DependencyObject parent)
        {
            var count = VisualTreeHelper.GetChildrenCount(parent);
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Disabled text boxes are skipped, and the boolean result stops the search at the
                // first match in depth-first order.
                if (child is TextBox tb && tb.IsEnabled)
                {
                    tb.Focus();
                    return true;
                }
                if (FocusFirstTextBoxDescendant(child))
                    return true;
            }
            return false;
        }

        private void RadExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not EgenRapportRadItemViewModel rad) return;

            // With Ctrl held, every row is set to the opposite of the clicked row's current state
            // rather than being toggled one by one, so rows that differ end up the same.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                Vm?.SetAllRaderExpanded(!rad.IsExpanded);
            else
                rad.IsExpanded = !rad.IsExpanded;
        }

        // --- Drag & Drop / ordning ------------------------------------------------

        private Point _dragStart;
        private object _draggedItem;

        private void RadDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Press and move positions both use GetPosition(null), so they are compared in the
            // same coordinate space.
            _dragStart = e.GetPosition(null);
            // The search walks up from the handle to the first element whose DataContext is a row;
            // if sender is not a DependencyObject it starts at the panel itself.
            _draggedItem = FindAncestorDataContext<EgenRapportRadItemViewModel>(sender as DependencyObject ?? this);
        }

        private void RadDragHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed) return;
            if (_draggedItem is not EgenRapportRadItemViewModel dragged) return;

            var p = e.GetPosition(null);
            // A drag starts only after the pointer moves at least 5 units along either axis;
            // smaller movements count as a click.
            if (Math.Abs(p.X - _dragStart.X) < 5 && Math.Abs(p.Y - _dragStart.Y) < 5)
                return;

            if (sender is FrameworkElement fe)
                DragDrop.DoDragDrop(fe, dragged, DragDropEffects.Move);
        }

        private static T FindAncestorDataContext<T>(DependencyObject start) where T : class
        {
            var current = start;
            while (current is not null)
            {
                if (current is FrameworkElement fe && fe.DataContext is T t)
                    return t;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private void RaderList_DragOver(object sender, DragEventArgs e)
        {
            // Move is offered only when the payload carries a row item; anything else is refused.
            e.Effects = e.Data.GetDataPresent(typeof(EgenRapportRadItemViewModel))
                ? DragDropEffects.Move
                : DragDropEffects.None;
            e.Handled = true;
        }

        private void RaderList_Drop(object sender, DragEventArgs e)
        {
            // Själva flytten hanteras per rad i RadBorder_Drop.
            e.Handled = true;
        }

        private void RadBorder_DragEnter(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement fe
                && fe.DataContext is EgenRapportRadItemViewModel rad
                && e.Data.GetDataPresent(typeof(EgenRapportRadItemViewModel)))
            {
                // The flag marks the row under the pointer and is cleared again on DragLeave and
                // Drop.
                rad.IsDragOver = true;
            }
        }

        private void RadBorder_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is EgenRapportRadItemViewModel rad)
                rad.IsDragOver = false;
        }

        private void RadBorder_Drop(object sender, DragEventArgs e)
        {
            if (Vm == null) return;
            if (sender is not FrameworkElement fe) return;
            if (fe.DataContext is not EgenRapportRadItemViewModel target) return;

            // The flag is cleared before any check, so the mark disappears even when the drop is
            // rejected.
            target.IsDragOver = false;

            var dragged = e.Data.GetData(typeof(EgenRapportRadItemViewModel)) as EgenRapportRadItemViewModel;
            if (dragged is null) return;
            // Dropping a row onto itself does nothing.
            if (ReferenceEquals(dragged, target)) return;

            var fromIdx = Vm.Rader.IndexOf(dragged);
            var toIdx = Vm.Rader.IndexOf(target);
            if (fromIdx < 0 || toIdx < 0) return;

            // Dragging the row at index 4 onto the row at index 1 calls MoveRad(4, 1). The event
            // is marked handled only after a move, so a rejected drop goes on to the list's Drop
            // handler.
            Vm.MoveRad(fromIdx, toIdx);
            e.Handled = true;
        }
    }
}
