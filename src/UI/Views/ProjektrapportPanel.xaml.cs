/*
 * Code-behind for a panel of sections ("sektioner") that contain rows ("rader"), bound to a
 * ProjektrapportPanelViewModel through DataContext. Clicks on section and row borders pass
 * selection to the view model. The expand button toggles one section, or every section when Ctrl
 * is held. Sections and rows can be reordered by drag and drop. Pressing a drag handle records the
 * start point and the item under it in shared fields. Moving at least 5 units on either axis
 * starts the drag. Dropping on another item of the same kind asks the view model to move it by
 * index, and rows only move within their own section.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    public partial class ProjektrapportPanel : UserControl
    {
        /// <summary>
        /// Section drags and row drags share these fields. Each press on a handle overwrites them,
        /// and each MouseMove handler checks the item's type, so a press on a row handle cannot
        /// start a section drag.
        /// </summary>
        private Point _dragStart;
        private object? _draggedItem;

        public ProjektrapportPanel()
        {
            InitializeComponent();
        }

        /// <summary>Naturliga bredden av innehållet i en 1:1-layout.</summary>
        public double MeasurePreferredContentWidth()
        {
            // UpdateLayout first brings the panel's layout up to date. Measuring with infinite
            // space then gives its unconstrained width, which is rounded up, so 312.4 becomes 313.
            ContentPanel.UpdateLayout();
            ContentPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Ceiling(ContentPanel.DesiredSize.Width);
        }

        /// <summary>
        /// Null whenever DataContext is not the panel view model; the handlers then do nothing.
        /// </summary>
        private ProjektrapportPanelViewModel? Vm => DataContext as ProjektrapportPanelViewModel;

        /// <summary>Scrolla vald brick i vy.</summary>
        public void ScrollSelectedBrickIntoView()
        {
            var selected = Vm?.SelectedSektion;
            if (selected == null) return;
            // The search is deferred to Loaded priority so that it runs after layout has produced
            // the visual elements for the selected section.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Finds the element whose DataContext is the same object as the selected section,
                // compared by reference.
                var element = FindElementWithDataContext(SektionerList, selected);
                element?.BringIntoView();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void SektionBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ProjektrapportSektionViewModel sekt && Vm != null)
            {
                Vm.SelectSektionFromBrickaClick(sekt);
            }
        }

        private void RadBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ProjektrapportRadItemViewModel rad && Vm != null)
            {
                Vm.SelectRadFromBrickaClick(rad);
                // Marking the event handled stops it from bubbling to ancestor elements, so their
                // MouseLeftButtonDown handlers do not also run.
                e.Handled = true;
            }
        }

        /// <summary>
        /// Searches depth-first and returns the first match. Each child is tested before its
        /// descendants, and the root itself is never tested.
        /// </summary>
        private static FrameworkElement? FindElementWithDataContext(DependencyObject root, object dataContext)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is FrameworkElement fe && ReferenceEquals(fe.DataContext, dataContext))
                    return fe;
                var found = FindElementWithDataContext(child, dataContext);
                if (found != null) return found;
            }
            return null;
        }

        private void SektionExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ProjektrapportSektionViewModel sekt)
                return;
            // With Ctrl held, every section is set to the opposite of the clicked section's state,
            // so clicking an expanded section collapses all of them.
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
                Vm?.SetAllSektionerExpanded(!sekt.IsExpanded);
            else
                sekt.IsExpanded = !sekt.IsExpanded;
        }

        private void SektionDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
            // Walks up from the handle to the first element whose DataContext is a section. If
            // none is found the field is null, and MouseMove will not start a drag.
            _draggedItem = sender is DependencyObject d ? FindAncestorDataContext<ProjektrapportSektionViewModel>(d) : null;
        }

        private void SektionDragHandle_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed || _draggedItem is not ProjektrapportSektionViewModel) return;
            var current = e.GetPosition(null);
            // With a start of (100,100) and a current position of (103,106), dx is 3 and dy is 6,
            // so dy ≥ 5 lets the drag start.
            if (Math.Abs(current.X - _dragStart.X) < 5 &&
                Math.Abs(current.Y - _dragStart.Y) < 5)
                return;
            
            // The section's border is preferred as the drag source, with the handle itself used as
            // a fallback.
            var border = FindAncestorBorder(sender as DependencyObject) ?? sender as FrameworkElement;
            if (border != null)
                DragDrop.DoDragDrop(border, _draggedItem, DragDropEffects.Move);
        }

        private static T? FindAncestorDataContext<T>(DependencyObject? start) where T : class
        {
            for (var current = start; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is FrameworkElement fe && fe.DataContext is T match)
                    return match;
            }
            return null;
        }

        private static Border? FindAncestorBorder(DependencyObject? start)
        {
            for (var current = start; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (current is Border b && b.DataContext is ProjektrapportSektionViewModel)
                    return b;
            }
            return null;
        }

        private void SektionerList_DragOver(object sender, DragEventArgs e)
        {
            // Only a section payload gets the Move effect, and every other payload is refused.
            e.Effects = e.Data.GetDataPresent(typeof(ProjektrapportSektionViewModel)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void SektionerList_Drop(object sender, DragEventArgs e)
        {
            // A drop on the list but not on a section border is consumed without any reordering.
            e.Handled = true;
        }

        private void SektionBorder_DragEnter(object sender, DragEventArgs e)
        {
            // Highlights a section only when a section is being dragged over it, so row drags
            // never light up sections.
            if (sender is FrameworkElement fe && fe.DataContext is ProjektrapportSektionViewModel target
                && e.Data.GetDataPresent(typeof(ProjektrapportSektionViewModel)))
            {
                target.IsDragOver = true;
            }
        }

        private void SektionBorder_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ProjektrapportSektionViewModel target)
            {
                target.IsDragOver = false;
            }
        }

        private void SektionBorder_Drop(object sender, DragEventArgs e)
        {
            if (Vm == null) return;
            if (sender is not FrameworkElement fe || fe.DataContext is not ProjektrapportSektionViewModel targetSektion)
                return;
            if (e.Data.GetData(typeof(ProjektrapportSektionViewModel)) is not ProjektrapportSektionViewModel draggedSektion)
                return;
            
            // Clears the highlight that DragEnter set, because the drop ends the drag over this
            // section.
            targetSektion.IsDragOver = false;

            // Dragging the section at index 3 onto the one at index 1 calls MoveSektion(3, 1). If
            // either section is missing from Sektioner (index −1), nothing moves and the event
            // stays unhandled.
            int oldIndex = Vm.Sektioner.IndexOf(draggedSektion);
            int newIndex = Vm.Sektioner.IndexOf(targetSektion);
            if (oldIndex >= 0 && newIndex >= 0)
            {
                Vm.MoveSektion(oldIndex, newIndex);
                e.Handled = true;
            }
        }

        // --- Drag and Drop for Raders ---

        private void RadDragHandle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _dragStart = e.GetPosition(null);
            // Falls back to the panel itself as the starting point when the sender is not a
            // DependencyObject.
            _draggedItem = FindAncestorDataContext<ProjektrapportRadItemViewModel>(sender as DependencyObject ?? this);
        }

        private void RadDragHandle_MouseMove(object sender, MouseEventArgs e)
        {
            // Only a recorded row, not a section, can start a row drag.
            if (e.LeftButton != MouseButtonState.Pressed || _draggedItem is not ProjektrapportRadItemViewModel) return;
            var current = e.GetPosition(null);
            if (Math.Abs(current.X - _dragStart.X) < 5 &&
                Math.Abs(current.Y - _dragStart.Y) < 5)
                return;

            if (sender is FrameworkElement fe)
                DragDrop.DoDragDrop(fe, _draggedItem, DragDropEffects.Move);
        }

        private void RaderList_DragOver(object sender, DragEventArgs e)
        {
            // Same rule as for sections, but only a row payload gets the Move effect.
            e.Effects = e.Data.GetDataPresent(typeof(ProjektrapportRadItemViewModel)) ? DragDropEffects.Move : DragDropEffects.None;
            e.Handled = true;
        }

        private void RaderList_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
        }

        private void RadBorder_DragEnter(object sender, DragEventArgs e)
        {
            // Highlights a row only when a row is being dragged over it.
            if (sender is FrameworkElement fe && fe.DataContext is ProjektrapportRadItemViewModel target
                && e.Data.GetDataPresent(typeof(ProjektrapportRadItemViewModel)))
            {
                target.IsDragOver = true;
            }
        }

        private void RadBorder_DragLeave(object sender, DragEventArgs e)
        {
            if (sender is FrameworkElement fe && fe.DataContext is ProjektrapportRadItemViewModel target)
            {
                target.IsDragOver = false;
            }
        }

        private void RadBorder_Drop(object sender, DragEventArgs e)
        {
            if (sender is not FrameworkElement fe || fe.DataContext is not ProjektrapportRadItemViewModel targetRad)
                return;
            if (e.Data.GetData(typeof(ProjektrapportRadItemViewModel)) is not ProjektrapportRadItemViewModel draggedRad)
                return;
            // Dropping a row onto itself changes nothing.
            if (ReferenceEquals(draggedRad, targetRad)) return;

            var sektion = targetRad.Owner;
            // A row dropped onto a row of another section is ignored, so rows never change
            // section.
            if (!ReferenceEquals(sektion, draggedRad.Owner)) return;

            targetRad.IsDragOver = false;

            int oldIndex = sektion!.Rader.IndexOf(draggedRad);
            int newIndex = sektion.Rader.IndexOf(targetRad);

            if (oldIndex >= 0 && newIndex >= 0)
            {
                // The owning section moves the row from the dragged row's index to the target
                // row's index in its Rader.
                sektion.MoveRad(oldIndex, newIndex);
                e.Handled = true;
            }
        }
    }
}
