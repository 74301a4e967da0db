/*
 * Avalonia page control that loads its XAML markup and can optionally take a template selection
 * view model as its binding source.
 */
using CaldaDex.ViewModels.Pages;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;

namespace CaldaDex.Views.Pages
{
    public partial class TemplateSelectionPage : UserControl
    {
        public TemplateSelectionPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Chaining to the parameterless constructor loads the markup before the data context is
        /// assigned.
        /// </summary>
        public TemplateSelectionPage(TemplateSelectionPageViewModel viewModel) : this()
        {
            DataContext = viewModel;
        }
    }
}
