/*
 * Renders the view model's ExplanatoryText into a TextBlock as a sequence of inline runs. Lines
 * starting with "# " become headings, and **…** and *…* spans become bold or italic. The text is
 * rebuilt only when DataContext changes, and MeasurePreferredContentWidth reports the
 * unconstrained width of the content.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Visar förklaringstexten från <see cref="DupontPanelViewModel.ExplanatoryText"/> med enkel
    /// rubrik-, fet- och kursivmarkering.
    /// </summary>
    public partial class DupontPanel : UserControl
    {
        /// <summary>
        /// The bold alternative comes first so "**x**" matches as a whole rather than as italic
        /// around "*x*"; the lazy quantifiers end each span at the nearest closing marker.
        /// </summary>
        private static readonly Regex InlineMarkupPattern = new Regex(@"\*\*(.+?)\*\*|\*(.+?)\*", RegexOptions.Compiled);

        public DupontPanel()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            BuildExplanatoryText();
        }

        /// <summary>
        /// "# "-prefixade rader renderas som fet rubrik, "**text**" blir fetstil och "*text*" kursiv;
        /// övrig text läggs till som den är. Raderna skiljs åt med radbrytningar.
        /// </summary>
        private void BuildExplanatoryText()
        {
            // Clearing happens before the type check, so a DataContext of another type leaves the
            // block empty.
            ExplanatoryTextBlock.Inlines.Clear();
            if (DataContext is not DupontPanelViewModel vm)
                return;

            var lines = vm.ExplanatoryText.Split('\n');
            for (var i = 0; i < lines.Length; i++)
            {
                AppendLine(lines[i]);
                // Breaks go only between lines, so no empty line is added after the last one.
                if (i < lines.Length - 1)
                    ExplanatoryTextBlock.Inlines.Add(new LineBreak());
            }
        }

        private void AppendLine(string line)
        {
            if (line.StartsWith("# ", StringComparison.Ordinal))
            {
                // The slice drops the two-character prefix, and no inline markup is parsed inside
                // a heading.
                ExplanatoryTextBlock.Inlines.Add(new Run(line[2..])
                {
                    FontWeight = FontWeights.Bold,
                    FontSize = 15
                });
                return;
            }

            var pos = 0;
            // "a **b** *c*" yields a plain "a ", a bold "b", a plain " " and an italic "c"; a lone
            // asterisk with no partner stays as plain text.
            foreach (Match m in InlineMarkupPattern.Matches(line))
            {
                if (m.Index > pos)
                    ExplanatoryTextBlock.Inlines.Add(new Run(line[pos..m.Index]));

                ExplanatoryTextBlock.Inlines.Add(m.Groups[1].Success
                    ? new Run(m.Groups[1].Value) { FontWeight = FontWeights.Bold }
                    : new Run(m.Groups[2].Value) { FontStyle = FontStyles.Italic });
                pos = m.Index + m.Length;
            }

            if (pos < line.Length)
                ExplanatoryTextBlock.Inlines.Add(new Run(line[pos..]));
        }

        /// <summary>
        /// Naturlig bredd för innehållet, mätt utan bredd- eller höjdtak.
        /// </summary>
        public double MeasurePreferredContentWidth()
        {
            // UpdateLayout runs first so pending changes are included, and the width is rounded
            // up, so 312.4 becomes 313.
            ContentPanel.UpdateLayout();
            ContentPanel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            return Math.Ceiling(ContentPanel.DesiredSize.Width);
        }
    }
}
