/*
 * Draws a DupontTreeNode hierarchy as a left-to-right tree on a Canvas, and rebuilds the whole
 * canvas whenever the view model or its RootNode changes. A build runs in two passes. MeasureBoxes
 * first creates and measures a Border for every node, then Layout places the leaves top to bottom
 * with a shared cursor, centres each parent on its children and draws the connector lines. The
 * pass-wide fields _leafCursorY and _maxX are reset before Layout and read after it to size the
 * canvas. A node's x comes only from its depth, so all nodes at the same depth share one column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.ComponentModel;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Renderar dupontträdet (DupontTreeNode) som ett vänster-till-höger-träd med L-formade kopplingar
    /// ritade i ett enkelt Canvas.
    /// </summary>
    public partial class DupontPaneView : UserControl
    {
        // Hårdkodad blå palett.
        private static readonly SolidColorBrush BoxBackground = CreateFrozenBrush(30, 58, 95);
        private static readonly SolidColorBrush BoxForeground = Brushes.White;
        private static readonly SolidColorBrush LineBrush = CreateFrozenBrush(30, 58, 95);
        private static readonly SolidColorBrush OperatorForeground = CreateFrozenBrush(30, 58, 95);

        // Gemensamma mått: ruta / kolumnmellanrum / radmellanrum / kanvasmarginal.
        private const double BoxWidth = 200;
        /// <summary>
        /// BoxHeight is both the MinHeight of every box and the floor applied to measured heights,
        /// so a box is never shorter than 64 even when its text is.
        /// </summary>
        private const double BoxHeight = 64;
        /// <summary>
        /// The connector lines cross this gap, and one column step is BoxWidth + ColumnGap = 276.
        /// </summary>
        private const double ColumnGap = 76;
        /// <summary>
        /// Only consecutive leaves are separated by RowGap; a parent needs no gap of its own
        /// because it is centred between its children.
        /// </summary>
        private const double RowGap = 18;
        private const double CanvasMargin = 16;

        /// <summary>
        /// Kept so the PropertyChanged handler can be detached from the previous view model when
        /// DataContext changes.
        /// </summary>
        private DupontPanelViewModel _vm;

        // Mutable state used during a single Rebuild pass.
        private double _leafCursorY;
        /// <summary>
        /// Right edge of the deepest column placed so far, later used for the canvas width.
        /// </summary>
        private double _maxX;

        public DupontPaneView()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// A frozen brush cannot be modified, so one instance can be shared by every box, line and
        /// badge the static members create.
        /// </summary>
        private static SolidColorBrush CreateFrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The old view model is unsubscribed first so it no longer triggers rebuilds of this
            // view after it has been replaced.
            if (_vm != null)
                _vm.PropertyChanged -= OnVmPropertyChanged;

            // Any DataContext that is not a DupontPanelViewModel leaves _vm null, and the Rebuild
            // below then clears the content.
            _vm = e.NewValue as DupontPanelViewModel;
            if (_vm != null)
                _vm.PropertyChanged += OnVmPropertyChanged;

            Rebuild();
        }

        private void OnVmPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A null property name signals that all properties may have changed, so it is handled
            // like a RootNode change.
            if (e.PropertyName == null || e.PropertyName == nameof(DupontPanelViewModel.RootNode))
                Rebuild();
        }

        private void Rebuild()
        {
            // Every rebuild creates a new canvas and reuses nothing from the previous one; without
            // a view model or root node the host is emptied.
            RootHost.Content = _vm?.RootNode is { } root ? BuildCanvas(root) : null;
        }

        private FrameworkElement BuildCanvas(DupontTreeNode root)
        {
            var canvas = new Canvas();
            var boxes = new Dictionary<DupontTreeNode, Border>();
            var heights = new Dictionary<DupontTreeNode, double>();

            // Must run before Layout, which reads every node's box and height from these
            // dictionaries.
            MeasureBoxes(root, boxes, heights);

            // All vertical positions follow from the order in which leaves are visited, starting
            // at the top margin.
            _leafCursorY = CanvasMargin;
            _maxX = 0;
            Layout(canvas, root, 0, boxes, heights);

            canvas.Width = _maxX + CanvasMargin;
            // After the last leaf the cursor has already moved down by one trailing RowGap, which
            // is taken back before the bottom margin is added: two 64-high leaves leave the cursor
            // at 16 + 64 + 18 + 64 + 18 = 180, so the height is 180 - 18 + 16 = 178.
            canvas.Height = _leafCursorY - RowGap + CanvasMargin;

            return canvas;
        }

        /// <summary>
        /// Bygger rutan för varje nod, mäter dess höjd vid bredden BoxWidth (minst BoxHeight)
        /// och sparar både rutan och höjden per nod.
        /// </summary>
        private static void MeasureBoxes(
            DupontTreeNode node,
            Dictionary<DupontTreeNode, Border> boxes,
            Dictionary<DupontTreeNode, double> heights)
        {
            var box = CreateBox(node);
            // Width is fixed at BoxWidth and height is unbounded, so a long label wraps and
            // DesiredSize.Height grows with its number of lines.
            box.Measure(new Size(BoxWidth, double.PositiveInfinity));
            boxes[node] = box;
            heights[node] = Math.Max(BoxHeight, box.DesiredSize.Height);

            foreach (var child in node.Children)
                MeasureBoxes(child, boxes, heights);
        }

        /// <summary>
        /// Placerar noden och alla dess ättlingar; löv staplas uppifrån och ned och en förälder
        /// centreras mellan sina barn. Returnerar nodens vertikala centrum.
        /// </summary>
        private double Layout(
            Canvas canvas,
            DupontTreeNode node,
            int depth,
            Dictionary<DupontTreeNode, Border> boxes,
            Dictionary<DupontTreeNode, double> heights)
        {
            // Depth 0 gives x = 16, depth 1 gives 16 + 276 = 292 and depth 2 gives 568.
            var x = CanvasMargin + depth * (BoxWidth + ColumnGap);
            _maxX = Math.Max(_maxX, x + BoxWidth);

            var height = heights[node];

            // A leaf takes the next free slot from the shared cursor. With the cursor at 16 and a
            // height of 64 it gets top 16 and centre 48, and the cursor moves to 98.
            if (node.Children.Count == 0)
            {
                var top = _leafCursorY;
                var centerY = top + height / 2;
                _leafCursorY = top + height + RowGap;

                PlaceBox(canvas, boxes[node], x, top);
                return centerY;
            }

            var childCenters = new List<double>(node.Children.Count);
            // Children are laid out before their parent, depth-first and in list order, so every
            // leaf of the first child sits above every leaf of the second.
            foreach (var child in node.Children)
                childCenters.Add(Layout(canvas, child, depth + 1, boxes, heights));

            // The parent centre is the mean of the child centres, not the midpoint of the outer
            // two: centres 48, 130 and 300 give 159.33.
            var parentCenterY = childCenters.Average();
            var childX = x + BoxWidth + ColumnGap;

            // The lines are added before the parent box, so the box is painted over the point
            // where they start.
            DrawConnector(canvas, x, parentCenterY, childCenters, childX, node.Operator);

            // Top is derived from the centre so the box sits vertically centred on it: centre 89
            // and height 64 give top 57.
            PlaceBox(canvas, boxes[node], x, parentCenterY - height / 2);
            return parentCenterY;
        }

        /// <summary>
        /// Med exakt ett barn ritas en rak linje från rutans högerkant; fler barn får en gemensam
        /// knytpunkt med en vertikal linje och en gren till varje barn. Operatorbadgen placeras
        /// mitt på den horisontella linjen från föräldern.
        /// </summary>
        private static void DrawConnector(
            Canvas canvas,
            double x,
            double centerY,
            IReadOnlyList<double> childCenters,
            double childX,
            string op)
        {
            // parentRight is the right edge of the parent box, where every line starts.
            var parentRight = x + BoxWidth;

            // A single child's centre equals the parent's centre, so one horizontal line is
            // enough.
            if (childCenters.Count == 1)
            {
                AddLine(canvas, parentRight, centerY, childX, centerY);

                // The badge sits in the middle of the whole column gap, at parentRight + 38.
                if (!string.IsNullOrEmpty(op))
                    DrawOperatorBadge(canvas, (parentRight + childX) / 2, centerY, op);
                return;
            }

            // The junction lies 47.12 to the right of the parent edge, inside the 76-wide gap,
            // which leaves branches 28.88 long to each child's left edge.
            var junctionX = parentRight + 47.12;
            var minChild = childCenters.Min();
            var maxChild = childCenters.Max();

            AddLine(canvas, parentRight, centerY, junctionX, centerY);
            // The spine runs from the topmost to the bottommost child centre, and the parent
            // centre, being their mean, always lies on it.
            AddLine(canvas, junctionX, minChild, junctionX, maxChild);

            foreach (var childCenter in childCenters)
                AddLine(canvas, junctionX, childCenter, childX, childCenter);

            // Here the badge is centred on the segment before the junction, at parentRight +
            // 23.56.
            if (!string.IsNullOrEmpty(op))
                DrawOperatorBadge(canvas, (parentRight + junctionX) / 2, centerY, op);
        }

        private static void DrawOperatorBadge(Canvas canvas, double centerX, double centerY, string op)
        {
            // A corner radius of half the size turns the square border into a circle.
            const double badgeSize = 26;
            var badge = new Border
            {
                Background = Brushes.White,
                Width = badgeSize,
                Height = badgeSize,
                CornerRadius = new CornerRadius(badgeSize / 2)
            };
            Canvas.SetLeft(badge, centerX - badge.Width / 2);
            Canvas.SetTop(badge, centerY - badge.Height / 2);
            // The circle is added before the text so the text is drawn on top of it.
            canvas.Children.Add(badge);

            var text = new TextBlock
            {
                Text = op,
                FontSize = 20,
                FontWeight = FontWeights.Bold,
                Foreground = OperatorForeground,
                TextAlignment = TextAlignment.Center
            };
            // The text is measured without limits to get its natural size, which then centres it
            // on the same point as the circle.
            text.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Canvas.SetLeft(text, centerX - text.DesiredSize.Width / 2);
            Canvas.SetTop(text, centerY - text.DesiredSize.Height / 2);
            canvas.Children.Add(text);
        }

        private static void AddLine(Canvas canvas, double x1, double y1, double x2, double y2)
        {
            canvas.Children.Add(new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = LineBrush,
                StrokeThickness = 2
            });
        }

        /// <summary>
        /// En ruta består av beskrivningen överst och värdet i fetstil centrerat under.
        /// </summary>
        private static Border CreateBox(DupontTreeNode node)
        {
            // The label wraps within the box width less its 12 + 12 padding, which is 176.
            var labelBlock = new TextBlock
            {
                Text = node.Label,
                Foreground = BoxForeground,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            // The value has no wrapping, so it stays on one line.
            var valueBlock = new TextBlock
            {
                Text = node.ValueText,
                Foreground = BoxForeground,
                FontSize = 18,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 4, 0, 0)
            };

            // Centring the stack keeps the label and value in the middle of the box when MinHeight
            // makes the box taller than its text.
            var stack = new StackPanel
            {
                VerticalAlignment = VerticalAlignment.Center,
                Children =
                {
                    labelBlock,
                    valueBlock
                }
            };

            // Width and MinHeight match the BoxWidth constraint and the BoxHeight floor that
            // MeasureBoxes uses, so the measured heights hold for the placed boxes.
            return new Border
            {
                Background = BoxBackground,
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(12, 8, 12, 8),
                Width = BoxWidth,
                MinHeight = BoxHeight,
                Child = stack
            };
        }

        private static void PlaceBox(Canvas canvas, Border box, double x, double top)
        {
            Canvas.SetLeft(box, x);
            Canvas.SetTop(box, top);
            canvas.Children.Add(box);
        }
    }
}
