#nullable disable
namespace CaldaDex.Views
{
    /// <summary>
    /// YourAccessView
    /// </summary>
    public partial class YourAccessView : global::Avalonia.Controls.UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="YourAccessView"/> class.
        /// </summary>
        public YourAccessView()
        {
            // Passing true loads this view's XAML, so its bindings and templates exist before
            // display.
            InitializeComponent(true);
        }
    }
}
