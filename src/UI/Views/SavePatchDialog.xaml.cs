/*
 * Collects a patch value and a type string, using itself as DataContext and raising
 * PropertyChanged for Value and SelectedType. Confirmed tells a Save click apart from any other
 * way of closing the window.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using MahApps.Metro.Controls;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Valravan.Welvoria.UI.Views
{
    public partial class SavePatchDialog : MetroWindow, INotifyPropertyChanged
    {
        public static readonly string TypeBelopp = "input";
        /// <summary>
        /// These two strings make up TypeOptions. SelectedType starts empty, which matches neither
        /// of them until the user picks one.
        /// </summary>
        public static readonly string TypeKrM2 = "input_formula";

        public string InfoText { get; init; } = "";

        public SavePatchDialog()
        {
            InitializeComponent();
            DataContext = this;

            TypeOptions = new List<string>
            {
                TypeBelopp,
                TypeKrM2,
            };
        }

        /// <summary>Tillåtna värden för patchens typ.</summary>
        public List<string> TypeOptions { get; }

        private string _value = "";
        public string Value
        {
            get => _value;
            set { _value = value; OnPropertyChanged(); }
        }

        private string _selectedType = "";

        /// <summary>Vald typ – <see cref="TypeBelopp"/> eller <see cref="TypeKrM2"/>.</summary>
        public string SelectedType
        {
            get => _selectedType;
            set { _selectedType = value; OnPropertyChanged(); }
        }

        /// <summary>
        /// Satt till <c>true</c> i <see cref="SaveButton_Click"/> innan dialogen stängs.
        /// Anroparen använder detta för att skilja "Spara"-klick från bara
        /// att stänga fönstret med X / Esc.
        /// </summary>
        public bool Confirmed { get; private set; }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Confirmed is set before Close, so it is already true when the caller reads it after
            // the window has closed.
            Confirmed = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the name of the calling property, so the setters pass no
        /// argument.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
