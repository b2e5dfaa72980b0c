/*
 * Keeps a floating summary window sized to its content. It subscribes to a PlanViewModel's
 * property changes and to its label row collection. It re-measures the window when display-mode
 * properties, the row count or a group's visibility change. Subscriptions are replaced on every
 * DataContext change and dropped when the window closes.
 */
using System;
using System.ComponentModel;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Input;
using Valravan.Welvoria.UI.ViewModels;

namespace Valravan.Welvoria.UI.Views
{
    /// <summary>
    /// Vagnsummering som eget fönster: drag i den egna rubrikraden flyttar
    /// fönstret och storleken följer innehållet.
    /// </summary>
    public partial class VagnSummeringWindow : Window
    {
        /// <summary>
        /// The currently subscribed view model and row collection, kept so their handlers can be
        /// detached later.
        /// </summary>
        private INotifyPropertyChanged? _subscribedVm;
        private INotifyCollectionChanged? _subscribedEtikettRows;
        public VagnSummeringWindow()
        {
            InitializeComponent();
            DataContextChanged += (_, _) =>
            {
                HookViewModel();
            };
            Closed += (_, _) =>
            {
                // Detaching on close keeps the view model's events from holding a reference to
                // this closed window.
                UnhookViewModel();
            };
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Fönstret får som mest 90 % av skärmens arbetsyta i höjd.
            MaxHeight = SystemParameters.WorkArea.Height * 0.9;
            // Loaded hooks again because DataContext may have been set before the window loaded.
            // HookViewModel unhooks first, so this second call does not subscribe twice.
            HookViewModel();
            // Innehållet kan redan vara inläst; mät direkt.
            RecalcSizeToContent();
        }

        private void UnhookViewModel()
        {
            if (_subscribedVm != null)
            {
                _subscribedVm.PropertyChanged -= ViewModel_PropertyChanged;
                _subscribedVm = null;
            }

            if (_subscribedEtikettRows != null)
            {
                _subscribedEtikettRows.CollectionChanged -= EtikettRows_CollectionChanged;
                _subscribedEtikettRows = null;
            }
        }

        private void HookViewModel()
        {
            UnhookViewModel();
            if (DataContext is not PlanViewModel vm)
            {
                return;
            }

            _subscribedVm = vm;
            vm.PropertyChanged += ViewModel_PropertyChanged;

            // The row collection is watched only when it raises collection-change events.
            if (vm.VagnSummeringEtikettRows is INotifyCollectionChanged incc)
            {
                _subscribedEtikettRows = incc;
                incc.CollectionChanged += EtikettRows_CollectionChanged;
            }
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName is nameof(PlanViewModel.VagnSummeringMultiEtikettMode)
                or nameof(PlanViewModel.VagnSummeringEtikettCombineModeVisible)
                or nameof(PlanViewModel.VagnSummeringSingleEtikettListVisible)
                or nameof(PlanViewModel.VagnSummeringMultiEtikettListVisible))
            {
                // Visningsläget ändrades → mät om fönstret efter innehållet.
                RecalcSizeToContent();
            }
        }

        private void EtikettRows_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Antalet etiketter ändrades → ny storlek efter innehållet.
            RecalcSizeToContent();
        }

        private void CombineEtikettGroup_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Visibility changes during initial layout are ignored, because Window_Loaded measures
            // once anyway.
            if (!IsLoaded)
            {
                return;
            }

            RecalcSizeToContent();
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void RecalcSizeToContent()
        {
            if (!IsLoaded)
            {
                return;
            }

            double screenHeight = SystemParameters.WorkArea.Height;
            // The scroll area's limit is 90% of the work area minus 220, but at least 120. A
            // 1000-pixel work area gives 680, and a 300-pixel work area gives 120.
            EtikettScroll.MaxHeight = Math.Max(120, screenHeight * 0.9 - 220);

            // Tipstexten bryts efter fönstrets bredd när layouten är klar.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This runs at Loaded priority so that ActualWidth reflects the new size. The
                // width never drops below MinWidth minus 48.
                double tipWidth = Math.Max(MinWidth - 48, ActualWidth - 48);
                if (tipWidth > 0)
                {
                    TipText.MaxWidth = tipWidth;
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);

            // Nollställ storleken och låt fönstret mätas om efter innehållet.
            SizeToContent = SizeToContent.Manual;
            InvalidateMeasure();
            UpdateLayout();
            // Setting WidthAndHeight again after a layout pass in Manual mode makes WPF measure
            // the content afresh instead of keeping the previous size.
            SizeToContent = SizeToContent.WidthAndHeight;
            InvalidateMeasure();
            UpdateLayout();
        }
    }
}
