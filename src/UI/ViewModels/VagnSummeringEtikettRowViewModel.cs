/*
 * One selectable label entry with a fixed id and name. Changing IsSelected raises the change
 * notification and then invokes the optional callback, while setting the same value does nothing.
 */
using System;

namespace Valravan.Welvoria.UI.ViewModels
{
    /// <summary>Etikett för summeringradens filter (rektangel + kryssruta, klickrad = bara den).</summary>
    public sealed class VagnSummeringEtikettRowViewModel : ViewModelBase
    {
        private bool _isSelected;
        private readonly Action _onSelectionChanged;

        public VagnSummeringEtikettRowViewModel(string id, string name, bool isSelected,
            Action onSelectionChanged = null)
        {
            Id = id;
            Name = name;
            // The constructor sets the field directly, so the callback is not invoked for the
            // initial selection.
            _isSelected = isSelected;
            _onSelectionChanged = onSelectionChanged;
        }

        public string Id { get; }
        public string Name { get; }

        public bool IsSelected
        {
            get => _isSelected;
            set
            {
                if (!SetProperty(ref _isSelected, value))
                    return;
                _onSelectionChanged?.Invoke();
            }
        }
    }
}
