using System.Threading.Tasks;

namespace CaldaDex.ViewModels
{
    /// <summary>
    /// ViewModel for the "Your access" page showing purchased APIs
    /// </summary>
    public class YourAccessViewModel : ViewModelBase, IRefreshable
    {
        /// <summary>
        /// These are shown as the page title and subtitle.
        /// </summary>
        public override string PageName => "Your Access";
        public override string PageDescription => "Your purchased API subscriptions";
        
        /// <summary>
        /// Reference to the shared services view model
        /// </summary>
        public ServicesViewModel Services { get; }
        
        /// <summary>
        /// Initializes a new instance of the <see cref="YourAccessViewModel"/> class
        /// </summary>
        /// <param name="services">The shared services view model</param>
        public YourAccessViewModel(ServicesViewModel services)
        {
            // The instance is shared, so data refreshed here is also what other pages holding the
            // same ServicesViewModel will see.
            Services = services;
        }
        
        /// <summary>
        /// Refreshes purchased APIs data
        /// </summary>
        public Task RefreshAsync()
        {
            // There is no page-local state. Refresh is handed off entirely to the shared services
            // model.
            return Services.RefreshAsync();
        }
    }
}
