/*
 * A dialog window that closes itself when its FilterOffersViewModel raises a change for
 * DialogResult, returning that value as the dialog result; the handler is attached whenever the
 * DataContext becomes such a view model and detached on closing.
 */
using Avalonia.Controls;
using CaldaDex.ViewModels.Dialogs;

namespace CaldaDex.Views.Dialogs
{
    public partial class FilterOffersDialog : Window
    {
        public FilterOffersDialog()
        {
            InitializeComponent();
            
            // Subscribe to DataContext changes to set up dialog result handling
            DataContextChanged += OnDataContextChanged;
        }
        
        /// <summary>
        /// Setting DataContext after the chained constructor raises DataContextChanged, so the
        /// result handler is attached to this view model.
        /// </summary>
        public FilterOffersDialog(FilterOffersViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
        
        private void OnDataContextChanged(object? sender, System.EventArgs e)
        {
            if (DataContext is FilterOffersViewModel vm)
            {
                // Subscribe to DialogResult changes
                vm.PropertyChanged += OnViewModelPropertyChanged;
            }
        }
        
        private void OnViewModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(FilterOffersViewModel.DialogResult) && 
                sender is FilterOffersViewModel vm)
            {
                // Any raised change of DialogResult closes the window, handing its current value
                // to the ShowDialog caller.
                Close(vm.DialogResult);
            }
        }
        
        protected override void OnClosing(WindowClosingEventArgs e)
        {
            // Clean up event handler
            if (DataContext is FilterOffersViewModel vm)
            {
                vm.PropertyChanged -= OnViewModelPropertyChanged;
            }
            
            base.OnClosing(e);
        }
    }
}
