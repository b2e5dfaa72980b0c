/*
 * Implements the dialog service for WPF, with every dialog shown modally over whichever window is
 * active. File dialogs and message boxes go straight to the platform calls, with an owner added
 * when ActiveOwner finds one. Simple forms are built in code through ShowForm, which returns the
 * index of the clicked button. Its accept callback can keep the form open, and it also parses the
 * entered values into captured locals that the caller reads after the form closes. XAML dialogs go
 * through ShowModal, and the caller reads each dialog's Result or selection once ShowDialog
 * returns.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Valravan.Welvoria.Domain.Planning.FormulaModel;
using Valravan.Welvoria.UI.Views;

namespace Valravan.Welvoria.Services;

/// <summary>
/// WPF-implementation av <see cref="IDialogService"/>. Alla dialoger är modala med det aktiva fönstret som ägare.
/// </summary>
public sealed class WpfDialogService : IDialogService
{
    /// <summary>Standardfärger för tabellfärg (ljusa toner).</summary>
    private static readonly uint[] StandardTabellFargArgb =
    {
        0xFFE3F2FD, 0xFFF3E5F5, 0xFFE8F5E9, 0xFFFFF8E1, 0xFFFFEBEE, 0xFFB2EBF2,
        0xFFFFCCBC, 0xFFC5CAE9, 0xFFDCEDC8, 0xFFD7CCC8, 0xFFB2DFDB, 0xFFFCE4EC,
    };

    public string? ShowOpenDialog(string filter, string title, string? initialDirectory = null)
    {
        // An empty or null initialDirectory leaves the platform's default start folder in place.
        var dlg = new OpenFileDialog { Filter = filter, Title = title };
        if (!string.IsNullOrEmpty(initialDirectory))
            dlg.InitialDirectory = initialDirectory;
        // Returns the chosen path only when the dialog reports true; cancelling or closing gives
        // null.
        return ShowFileDialog(dlg) ? dlg.FileName : null;
    }

    public string? ShowSaveDialog(string filter, string title, string? fileName = null)
    {
        // A null fileName becomes an empty string, so the dialog opens with a blank name field.
        var dlg = new SaveFileDialog { Filter = filter, Title = title, FileName = fileName ?? "" };
        return ShowFileDialog(dlg) ? dlg.FileName : null;
    }

    public void ShowError(string message, string title) =>
        ShowMessage(message, title, MessageBoxButton.OK, MessageBoxImage.Error);

    public void ShowInformation(string message, string title) =>
        ShowMessage(message, title, MessageBoxButton.OK, MessageBoxImage.Information);

    public bool ShowYesNo(string message, string title) =>
        ShowMessage(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    /// <summary>Ja = spara, Nej = spara inte, Avbryt = stanna kvar.</summary>
    public SavePromptResult ShowSaveDiscardCancel(string message, string title) =>
        ShowMessage(message, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning) switch
        {
            MessageBoxResult.Yes => SavePromptResult.Save,
            MessageBoxResult.No => SavePromptResult.Discard,
            _ => SavePromptResult.Cancel,
        };

    public string? PromptForText(string title, string message, string defaultText = "")
    {
        var box = FocusedTextBox(defaultText);
        // Index 0 is OK, and any other outcome, including Esc or closing the window, yields -1, so
        // only OK returns the text, untrimmed.
        return ShowForm(title, Stack(Text(message), box), null, "OK", "Avbryt") == 0 ? box.Text : null;
    }

    public NewPlanParameters? ShowNewPlanDialog(NewPlanParameters defaults)
    {
        var firstYear = FocusedTextBox(defaults.FirstYear.ToString(CultureInfo.CurrentCulture));
        var nrOfYears = new TextBox { Text = defaults.NrOfYears.ToString(CultureInfo.CurrentCulture) };
        var name = new TextBox { Text = defaults.PlanName };
        int first = 0, count = 0;
        // The accept callback parses into first and count, and those captured values are the ones
        // used below. A year count outside 1 to BudgetYearAdvancer.MaxPlanYears, for example "0",
        // keeps the form open.
        var choice = ShowForm(
            "Ny plan",
            Stack(Text("Första år:"), firstYear, Text("Antal år:"), nrOfYears, Text("Namn:"), name),
            _ => int.TryParse(firstYear.Text.Trim(), out first) && int.TryParse(nrOfYears.Text.Trim(), out count)
                 && count >= 1 && count <= BudgetYearAdvancer.MaxPlanYears,
            "Skapa",
            "Avbryt");
        // The two values parsed in the last accepted call are still in the locals here, because
        // accept ran successfully just before the form closed.
        return choice == 0 ? new NewPlanParameters(first, count, name.Text.Trim()) : null;
    }

    public RateCurvePickListResult? ShowRateCurvePickList(
        string title,
        IReadOnlyList<RateCurveListItem> items,
        string? selectedCurveRowId = null)
    {
        // The preselection matches items by Id with ==. When no item matches, or
        // selectedCurveRowId is null, nothing is selected.
        var list = new ListBox
        {
            ItemsSource = items,
            DisplayMemberPath = nameof(RateCurveListItem.Label),
            Height = 260,
            SelectedItem = items.FirstOrDefault(i => i.Id == selectedCurveRowId),
        };
        // The accept callback ignores the button index, so both Välj and Redigera kurva stay
        // blocked until an item is selected. That is why id can be dereferenced for choices 0 and
        // 1.
        var choice = ShowForm(title, list, _ => list.SelectedItem != null, "Välj", "Redigera kurva", "Avbryt");
        var id = (list.SelectedItem as RateCurveListItem)?.Id;
        return choice switch
        {
            0 => new RateCurvePickListSelected(id!),
            1 => new RateCurvePickListEdit(id!),
            _ => new RateCurvePickListCancelled(),
        };
    }

    /// <summary>
    /// Visar vagnens datarader per sektion som kryssrutor. Id:n i <paramref name="initialVisibleRowIds"/> som inte
    /// visas som kryssruta (rubrikrader m.m.) behålls oförändrade.
    /// </summary>
    public VagnTemplateEditResult? ShowVagnTemplateEdit(
        string title,
        string initialName,
        HashSet<string> initialVisibleRowIds,
        CoreModel model,
        PlanState plan)
    {
        var name = FocusedTextBox(initialName);
        var rows = new StackPanel();
        var boxes = new List<CheckBox>();
        string? lastHeading = null;
        // A bold sheet heading is added only when it differs from the previous row's, so rows for
        // one sheet are expected to arrive together. A heading that reappears later would be
        // printed again.
        foreach (var (sheetHeading, rowId, label, heading) in VagnRowIdResolver.EnumerateVagnRowsForUi(model, plan))
        {
            if (sheetHeading != lastHeading)
            {
                rows.Children.Add(new TextBlock { Text = sheetHeading, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 6, 0, 2) });
                lastHeading = sheetHeading;
            }
            // Heading rows are shown as italic labels without a checkbox, so their ids can never
            // be toggled here.
            if (heading)
            {
                rows.Children.Add(new TextBlock { Text = label, FontStyle = FontStyles.Italic, Margin = new Thickness(8, 2, 0, 2) });
                continue;
            }
            // The Tag carries the row id that is added or removed after OK. The initial tick uses
            // the comparer of the caller's set.
            var box = new CheckBox { Content = label, Tag = rowId, IsChecked = initialVisibleRowIds.Contains(rowId), Margin = new Thickness(16, 1, 0, 1) };
            boxes.Add(box);
            rows.Children.Add(box);
        }

        var content = Stack(
            Text("Namn:"),
            name,
            Text("Synliga rader:"),
            new ScrollViewer { Content = rows, Height = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        if (ShowForm(title, content, null, "OK", "Avbryt") != 0)
            return null;

        // The result starts from the full initial set, so ids without a checkbox survive
        // unchanged, and each box then adds or removes its own id, ignoring case. Example: with
        // initial {a, h} and checkboxes a unchecked and b checked, the result is {h, b}.
        var visible = new HashSet<string>(initialVisibleRowIds, StringComparer.OrdinalIgnoreCase);
        foreach (var box in boxes)
        {
            if (box.IsChecked == true)
                visible.Add((string)box.Tag);
            else
                visible.Remove((string)box.Tag);
        }
        return new VagnTemplateEditResult(name.Text.Trim(), visible);
    }

    public TabellFargDialogResult PickTabellFargArgb(int? currentArgb)
    {
        TabellFargDialogResult result = new TabellFargDialogCancelled();
        var swatches = new WrapPanel();
        // Each standard swatch button closes the form directly and records its colour in result,
        // bypassing ShowForm's button handling.
        foreach (var u in StandardTabellFargArgb)
        {
            // The unchecked cast keeps the 32-bit pattern, so values above int.MaxValue become
            // negative ints rather than failing.
            var argb = unchecked((int)u);
            var swatch = new Button { Width = 36, Height = 24, Margin = new Thickness(0, 0, 4, 4), Background = new SolidColorBrush(ToColor(argb)) };
            swatch.Click += (_, _) =>
            {
                result = new TabellFargDialogPicked(argb);
                // Setting DialogResult here closes the form while ShowForm's chosen index is still
                // -1. The switch below therefore falls through to result, which now holds the
                // picked swatch.
                Window.GetWindow(swatch)!.DialogResult = true;
            };
            swatches.Children.Add(swatch);
        }

        // The text box starts with the current colour, or opaque white when there is none, in
        // Color's own #AARRGGBB text form.
        var custom = new TextBox { Text = ToColor(currentArgb ?? unchecked((int)0xFFFFFFFF)).ToString(CultureInfo.InvariantCulture) };
        int? customArgb = null;
        // Only button 0 needs a valid colour. Its accept call stores the parsed value in
        // customArgb, while the clear button always passes.
        var choice = ShowForm(
            "Tabellfärg",
            Stack(Text("Standardfärger:"), swatches, Text("Valfri färg (#RRGGBB eller #AARRGGBB):"), custom),
            i => i != 0 || (customArgb = ParseArgb(custom.Text)) != null,
            "Använd valfri färg",
            "Ta bort fyllning",
            "Avbryt");
        // Choice -1 covers Avbryt, Esc, closing the window and a swatch click; result tells these
        // apart, staying cancelled unless a swatch set it.
        return choice switch
        {
            0 => new TabellFargDialogPicked(customArgb!.Value),
            1 => new TabellFargDialogCleared(),
            _ => result,
        };
    }

    public string? PickKvmTemplate(string title, IReadOnlyList<KvmTemplateListItem> items)
    {
        var list = new ListBox { ItemsSource = items, DisplayMemberPath = nameof(KvmTemplateListItem.Label), Height = 260 };
        // Accept blocks OK until an item is selected, so the cast below runs only with a
        // selection.
        return ShowForm(title, list, _ => list.SelectedItem != null, "OK", "Avbryt") == 0
            ? ((KvmTemplateListItem)list.SelectedItem).Id
            : null;
    }

    public EtikettVagnRadEditResult? ShowEtikettVagnRadEdit(
        string? currentEtikettName,
        bool showPrimaryForVagnOption,
        bool isPrimaryOnCurrentVagn)
    {
        var name = FocusedTextBox(currentEtikettName ?? "");
        var primary = new CheckBox
        {
            Content = "Primär etikett för den här vagnen",
            IsChecked = isPrimaryOnCurrentVagn,
            Margin = new Thickness(0, 8, 0, 0),
            Visibility = showPrimaryForVagnOption ? Visibility.Visible : Visibility.Collapsed,
        };
        // The primary flag is true only when the option was shown and ticked. A hidden checkbox
        // that started ticked from isPrimaryOnCurrentVagn still gives false.
        return ShowForm("Redigera etikett", Stack(Text("Namn:"), name, primary), null, "OK", "Avbryt") == 0
            ? new EtikettVagnRadEditResult(name.Text, showPrimaryForVagnOption && primary.IsChecked == true)
            : null;
    }

    public TakeOverCheckoutDialogResult ShowTakeOverCheckoutDialog(EditLockSnapshot existing)
    {
        var dlg = new TakeOverCheckoutDialog(existing);
        // The ShowDialog return value is ignored here, because each dialog's Result defaults to
        // its cancel case until a button sets it.
        ShowModal(dlg);
        return dlg.Result;
    }

    public RevisionConflictDialogResult ShowRevisionConflictDialog(RevisionInfo actual)
    {
        var dlg = new RevisionConflictDialog(actual);
        ShowModal(dlg);
        return dlg.Result;
    }

    public OnClosingCheckoutDialogResult ShowOnClosingCheckoutDialog(string fileName)
    {
        var dlg = new OnClosingCheckoutDialog(fileName);
        ShowModal(dlg);
        return dlg.Result;
    }

    public VagnBaseYearChangeDialogResult ShowVagnBaseYearChangeDialog()
    {
        var dlg = new VagnBaseYearChangeDialog();
        ShowModal(dlg);
        return dlg.Result;
    }

    public BudgetYearChangeDialogResult ShowBudgetYearChangeDialog(int currentFirstYear, int newFirstYear)
    {
        var dlg = new BudgetYearChangeDialog(currentFirstYear, newFirstYear);
        ShowModal(dlg);
        return dlg.Result;
    }

    public PlanYearCountDialogResult ShowAddPlanYearsDialog(int lastYear, int currentNrOfYears)
    {
        // The count is only checked for being a whole number inside the dialog; its range is left
        // to the caller.
        var dlg = new PlanYearCountDialog(
            "Lägg till år",
            $"Planen har {currentNrOfYears} år (sista år {lastYear}). Antal år att lägga till i slutet:");
        ShowModal(dlg);
        return dlg.Result;
    }

    public PlanYearCountDialogResult ShowRemovePlanYearsDialog(int lastYear, int currentNrOfYears)
    {
        var dlg = new PlanYearCountDialog(
            "Ta bort år",
            $"Planen har {currentNrOfYears} år (sista år {lastYear}). Antal år att ta bort från slutet:");
        ShowModal(dlg);
        return dlg.Result;
    }

    /// <summary>«Avbryt beräkningen» bekräftar; «Fortsätt», Esc eller stängt fönster låter beräkningen fortsätta.</summary>
    public GoalSeekCancelConfirmDialogResult ShowGoalSeekCancelConfirmDialog()
    {
        var suppress = new CheckBox { Content = "Visa inte denna fråga igen", Margin = new Thickness(0, 8, 0, 0) };
        // Fortsätt is the last button, so it acts as the cancel button with no click handler and,
        // like Esc or closing, yields -1 rather than 1.
        var choice = ShowForm(
            "Automatisk finansiering",
            Stack(Text("Vill du avbryta beräkningen? Planen återställs till läget före beräkningen."), suppress),
            null,
            "Avbryt beräkningen",
            "Fortsätt");
        return choice == 0
            ? new GoalSeekCancelConfirmDialogConfirmed(suppress.IsChecked == true)
            : new GoalSeekCancelConfirmDialogCancelled();
    }

    public InvestmentStageProposal? ShowCreateInvestmentStageForOccupancyDialog(InvestmentStageProposal proposal)
    {
        var name = FocusedTextBox(proposal.Name);
        var months = new TextBox { Text = proposal.LengthMonths.ToString(CultureInfo.CurrentCulture) };
        var cost = new TextBox { Text = proposal.CostPerSquareMeter.ToString(CultureInfo.CurrentCulture) };
        int lengthMonths = 0;
        double costPerSquareMeter = 0;
        // Both numbers are parsed with the current culture, and the cost also accepts thousands
        // separators and decimal or exponent forms. An unparsable value keeps the form open.
        var choice = ShowForm(
            "Ny investeringsetapp",
            Stack(
                Text($"Skapa en investeringsetapp kopplad till beläggningsetappen «{proposal.LinkedOccupancyDisplayName}»."),
                Text("Namn:"),
                name,
                Text("Längd (månader):"),
                months,
                Text("Kostnad (kr/m²):"),
                cost),
            _ => int.TryParse(months.Text.Trim(), out lengthMonths)
                && double.TryParse(cost.Text.Trim(), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out costPerSquareMeter),
            "Skapa",
            "Avbryt");
        // A new proposal is built rather than the input being changed. The linked occupancy name
        // is copied over unchanged.
        return choice == 0
            ? new InvestmentStageProposal
            {
                LinkedOccupancyDisplayName = proposal.LinkedOccupancyDisplayName,
                Name = name.Text.Trim(),
                LengthMonths = lengthMonths,
                CostPerSquareMeter = costPerSquareMeter,
            }
            : null;
    }

    public IReadOnlyList<string>? ShowProjektrapportRadValjare(
        CoreModel model,
        PlanState plan,
        IReadOnlyList<string>? currentSelection)
    {
        // A null current selection is passed on as an empty list.
        var dlg = new ProjektrapportRadValjareDialog(model, plan, currentSelection ?? Array.Empty<string>());
        return ShowModal(dlg) == true ? dlg.SelectedRowIds : null;
    }

    public EgenRapportRadValjareResult? ShowEgenRapportRadValjare(
        CoreModel model,
        PlanState plan,
        string? currentSheetId,
        string? currentRowId)
    {
        var dlg = new EgenRapportRadValjareDialog(model, plan, currentSheetId ?? "", currentRowId ?? "");
        return ShowModal(dlg) == true ? dlg.Result : null;
    }

    public KombodiagramRadValjareResult? ShowKombodiagramRadValjare(
        CoreModel model,
        PlanState plan,
        string? currentSheetId,
        string? currentRowId)
    {
        var dlg = new KombodiagramRadValjareDialog(model, plan, currentSheetId, currentRowId);
        return ShowModal(dlg) == true ? dlg.Result : null;
    }

    public EgenRapportRapporttyp? ShowEgenRapportTypValjare()
    {
        var dlg = new EgenRapportTypDialog();
        return ShowModal(dlg) == true ? dlg.SelectedTyp : null;
    }

    public KoncernAnalyticsExportDialogParameters? ShowKoncernAnalyticsExportDialog(
        KoncernAnalyticsExportDialogParameters defaults)
    {
        var bolag = FocusedTextBox(defaults.Bolag);
        var year = new TextBox { Text = defaults.Year.ToString(CultureInfo.CurrentCulture) };
        // The month list holds 1 to 12. When the default month matches none of them, nothing is
        // selected and Exportera stays blocked until one is picked.
        var month = new ComboBox { ItemsSource = Enumerable.Range(1, 12).ToList(), SelectedItem = defaults.Month };
        int planYear = 0;
        var choice = ShowForm(
            "Exportera data för analys",
            Stack(Text("Bolag:"), bolag, Text("Planens år:"), year, Text("Planens månad:"), month),
            _ => int.TryParse(year.Text.Trim(), out planYear) && month.SelectedItem != null,
            "Exportera",
            "Avbryt");
        return choice == 0
            ? new KoncernAnalyticsExportDialogParameters(bolag.Text.Trim(), planYear, (int)month.SelectedItem!)
            : null;
    }

    private static Window? ActiveOwner()
    {
        var app = System.Windows.Application.Current;
        if (app == null)
            return null;
        // Prefers any active application window and falls back to the main window only while it is
        // visible; otherwise dialogs get no owner.
        return app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive)
            ?? (app.MainWindow is { IsVisible: true } main ? main : null);
    }

    private static bool? ShowModal(Window window)
    {
        window.Owner = ActiveOwner();
        // Without an owner, CenterOwner would have nothing to centre on, so the window is centred
        // on the screen instead, overriding the form's CenterOwner setting.
        if (window.Owner == null)
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        return window.ShowDialog();
    }

    private static bool ShowFileDialog(CommonDialog dialog)
    {
        var owner = ActiveOwner();
        // The owner overload is used only when an owner exists. Both null and false count as not
        // confirmed.
        return (owner != null ? dialog.ShowDialog(owner) : dialog.ShowDialog()) == true;
    }

    private static MessageBoxResult ShowMessage(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
    {
        var owner = ActiveOwner();
        return owner != null
            ? MessageBox.Show(owner, message, title, buttons, image)
            : MessageBox.Show(message, title, buttons, image);
    }

    /// <summary>
    /// Enkel modal dialog byggd i kod: innehåll ovanför en knapprad. Första knappen är standardknapp, sista är
    /// Avbryt (Esc). Returnerar index för klickad knapp, eller -1 om dialogen avbröts eller stängdes på annat sätt.
    /// <paramref name="accept"/> kan hålla dialogen öppen genom att returnera false.
    /// </summary>
    private static int ShowForm(string title, UIElement content, Func<int, bool>? accept, params string[] buttons)
    {
        // Buttons are laid out right-aligned in their given order below the content.
        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 12, 0, 0),
        };
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(content);
        root.Children.Add(buttonRow);
        var window = new Window
        {
            Title = title,
            Width = 420,
            SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = root,
        };

        // The index stays -1 unless an accepted non-cancel button sets it before the window
        // closes.
        var chosen = -1;
        for (var i = 0; i < buttons.Length; i++)
        {
            // The for-loop variable is shared by all the closures, so without this copy every
            // handler would see buttons.Length.
            var index = i;
            // The last button gets no click handler; WPF closes a cancel button's window with a
            // false DialogResult. With a single button, that button is both default and cancel, so
            // the form can never return 0.
            var isCancel = i == buttons.Length - 1;
            var button = new Button
            {
                Content = buttons[i],
                MinWidth = 80,
                Padding = new Thickness(8, 2, 8, 2),
                Margin = new Thickness(8, 0, 0, 0),
                IsDefault = i == 0,
                IsCancel = isCancel,
            };
            if (!isCancel)
            {
                button.Click += (_, _) =>
                {
                    // A null accept means every non-cancel button closes at once.
                    if (accept?.Invoke(index) ?? true)
                    {
                        chosen = index;
                        window.DialogResult = true;
                    }
                };
            }
            buttonRow.Children.Add(button);
        }

        ShowModal(window);
        return chosen;
    }

    private static StackPanel Stack(params UIElement[] children)
    {
        var panel = new StackPanel();
        foreach (var child in children)
            panel.Children.Add(child);
        return panel;
    }

    private static TextBlock Text(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 2) };

    private static TextBox FocusedTextBox(string text)
    {
        var box = new TextBox { Text = text };
        // Focus and select-all wait for Loaded because the box can't take focus before it is in a
        // shown window. Typing then replaces the default text.
        box.Loaded += (_, _) =>
        {
            box.Focus();
            box.SelectAll();
        };
        return box;
    }

    private static Color ToColor(int argb)
    {
        var u = unchecked((uint)argb);
        // The channels are split out of the packed value from high byte to low. For example,
        // 0xFFFFFFFF gives alpha, red, green and blue all 255.
        return Color.FromArgb((byte)(u >> 24), (byte)(u >> 16), (byte)(u >> 8), (byte)u);
    }

    private static int? ParseArgb(string text)
    {
        try
        {
            // ColorConverter also accepts named colours besides hex. The channels are packed back
            // as alpha-red-green-blue, so an alpha of 128 or more produces a negative int,
            // matching the cast used for swatches.
            return ColorConverter.ConvertFromString(text.Trim()) is Color c
                ? (c.A << 24) | (c.R << 16) | (c.G << 8) | c.B
                : null;
        }
        catch (FormatException)
        {
            return null;
        }
    }
}
