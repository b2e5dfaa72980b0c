/*
 * Prints a FixedDocument. On load it lists local and connected print queues sorted by full name
 * and preselects the default queue. Print then sends the document through an XPS writer with the
 * chosen copy count and orientation. The combo box index is used directly as an index into
 * _queues, so both are filled from the same sorted list.
 */
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Documents.Serialization;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Enkel utskriftsdialog: välj installerad skrivare och antal kopior.
    /// Skriver via XpsDocumentWriter.
    /// </summary>
    public partial class SimplePrintSettingsWindow : Window
    {
        private List<PrintQueue> _queues = new();
        private readonly FixedDocument _document;
        private readonly bool _isLandscape;

        public SimplePrintSettingsWindow(FixedDocument document, bool isLandscape = false)
        {
            InitializeComponent();
            _document = document;
            _isLandscape = isLandscape;
            Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                var server = new LocalPrintServer();
                var queues = server
                    .GetPrintQueues(new[]
                    {
                        EnumeratedPrintQueueTypes.Local,
                        EnumeratedPrintQueueTypes.Connections,
                    })
                    .OrderBy(q => q.FullName)
                    .ToList();

                _queues = queues;
                PrinterCombo.ItemsSource = queues.Select(q => q.FullName).ToList();

                string? defaultName = null;
                // A failure while reading the default queue only loses the preselection. The first
                // queue is chosen instead, or none when the list is empty.
                try { defaultName = server.DefaultPrintQueue?.FullName; } catch { }
                int defaultIndex = defaultName != null
                    ? queues.FindIndex(q => q.FullName == defaultName)
                    : -1;
                PrinterCombo.SelectedIndex = defaultIndex >= 0 ? defaultIndex
                    : (queues.Count > 0 ? 0 : -1);
            }
            catch
            {
                // If enumeration fails, a placeholder entry is shown while _queues stays empty on
                // first load, so selecting the placeholder fails the range check in Print_Click.
                PrinterCombo.ItemsSource = new[] { "(ingen skrivare hittades)" };
                PrinterCombo.SelectedIndex = 0;
            }
        }

        private void CopiesBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Typed text is rejected unless it consists only of digits.
            e.Handled = !Regex.IsMatch(e.Text, @"^\d+$");
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            int idx = PrinterCombo.SelectedIndex;
            if (idx < 0 || idx >= _queues.Count)
            {
                MessageBox.Show(this, "Välj en skrivare.", "Skriv ut",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // Empty, non-numeric or zero input becomes one copy; for example, "0" gives 1 and "3"
            // gives 3.
            int copies = int.TryParse(CopiesBox.Text, out int c) && c >= 1 ? c : 1;

            try
            {
                var queue = _queues[idx];
                // The queue's default ticket is cloned so the copy count and orientation apply to
                // this job only.
                var ticket = queue.DefaultPrintTicket.Clone();
                ticket.CopyCount = copies;
                ticket.PageOrientation = _isLandscape ? PageOrientation.Landscape : PageOrientation.Portrait;

                var writer = PrintQueue.CreateXpsDocumentWriter(queue);
                writer.Write(_document, ticket);

                // Setting DialogResult closes the window only after a successful write. On an
                // exception the message is shown and the dialog stays open for another try.
                DialogResult = true;
            }
            catch (System.Exception ex)
            {
                MessageBox.Show(this, "Utskriften misslyckades:\n" + ex.Message,
                    "Skriv ut", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }
}
