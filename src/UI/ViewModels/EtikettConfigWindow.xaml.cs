/*
 * List row for the label panel: holds an id, an editable name and a checked state, and reports
 * each checked-state change to the callback given at construction. Primary rows show their name in
 * bold; the group-colour brush and whether it shows are fixed at construction.
 */
using System.Windows;
using System.Windows.Media;

namespace Valravan.Welvoria.UI.ViewModels;

/// <summary>Listrad i Etikett-panelen.</summary>
public sealed class EtikettListRowViewModel : ViewModelBase
{
    private bool _isChecked;
    private string _name;
    private readonly Action<string, bool> _onCheckedChanged;

    public EtikettListRowViewModel(
        string id,
        string name,
        bool isChecked,
        bool isPrimary,
        bool showGruppfargRow,
        Brush gruppfargRowBrush,
        Action<string, bool> onCheckedChanged)
    {
        Id = id;
        _name = name;
        _isChecked = isChecked;
        IsPrimary = isPrimary;
        ShowGruppfargRow = showGruppfargRow;
        GruppfargRowBrush = gruppfargRowBrush;
        _onCheckedChanged = onCheckedChanged;
    }

    public string Id { get; }
    public bool IsPrimary { get; }
    public bool ShowGruppfargRow { get; }
    public Brush GruppfargRowBrush { get; }

    public FontWeight NameFontWeight =>
        IsPrimary ? FontWeights.Bold : FontWeights.Normal;

    public string Name
    {
        get => _name;
        set => SetProperty(ref _name, value);
    }

    public bool IsChecked
    {
        get => _isChecked;
        set
        {
            // The callback runs only when the value actually changes, with the row id and the new
            // state.
            if (!SetProperty(ref _isChecked, value))
                return;
            _onCheckedChanged(Id, value);
        }
    }
}
