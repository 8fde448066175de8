/*
 * Drives a dashboard that swaps which page is shown. The constructor reads appsettings.json from
 * the folder of the executing assembly and builds one ApiService from it. Three commands each
 * replace CurrentView with a newly built page that gets the same auth token and the shared
 * ApiService. Setting CurrentView raises PropertyChanged so a bound host redraws, and the profile
 * page is shown first.
 */
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Windows.Input;
using Microsoft.Extensions.Configuration;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using RevitPlugin_Solvivo_rest.UI.Services;
using RevitPlugin_Solvivo_rest.UI.Views;

namespace RevitPlugin_Solvivo_rest.UI.ViewModels
{
    public class DashboardViewModel : INotifyPropertyChanged
    {
        private readonly ApiService _apiService;
        private object _currentView;
        private string _authToken;

        /// <summary>
        /// The setter has no equality check, so every assignment raises the change notification,
        /// even when the same object is set again.
        /// </summary>
        public object CurrentView
        {
            get { return _currentView; }
            set
            {
                _currentView = value;
                OnPropertyChanged(nameof(CurrentView));
            }
        }

        public ICommand ShowProfileOverviewCommand { get; }
        public ICommand ShowTokensAvailableCommand { get; }
        public ICommand ShowTokenHistoryCommand { get; }

        public DashboardViewModel(string authToken)
        {
            _authToken = authToken;

            // Build configuration
            var config = new ConfigurationBuilder()
                .SetBasePath(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location))
                .AddJsonFile("appsettings.json", optional: false)
                .Build();

            // Initialize services
            _apiService = new ApiService(config);

            // Initialize commands
            ShowProfileOverviewCommand = new RelayCommand(() => ShowProfileOverview());
            ShowTokensAvailableCommand = new RelayCommand(() => ShowTokensAvailable());
            ShowTokenHistoryCommand = new RelayCommand(() => ShowTokenHistory());

            // Runs last because the page constructor needs both the token and the ApiService. The
            // dashboard therefore opens on the profile page.
            ShowProfileOverview();
        }

        /// <summary>
        /// Each navigation builds a new page instead of reusing the previous one, so page state is
        /// not kept when switching back and forth.
        /// </summary>
        private void ShowProfileOverview() =>
            CurrentView = new ProfileOverviewView(_authToken, _apiService);

        private void ShowTokensAvailable() =>
            CurrentView = new TokensAvailableView(_authToken, _apiService);

        private void ShowTokenHistory() =>
            CurrentView = new TokenHistoryView(_authToken, _apiService);

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
