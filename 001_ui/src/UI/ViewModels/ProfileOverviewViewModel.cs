using RevitPlugin_Solvivo_rest.UI.Services;
using System.ComponentModel;
using System.Threading.Tasks;

namespace RevitPlugin_Solvivo_rest.UI.ViewModels
{
    /// <summary>
    /// View model of <c>ProfileOverviewView</c>: the user's profile as the backend returns it
    /// (GET api/UserData/profile), or the error text of <see cref="ApiService"/>.
    /// </summary>
    public class ProfileOverviewViewModel : INotifyPropertyChanged
    {
        private readonly ApiService _apiService;
        private readonly string _token;
        private string _profileOverview;

        /// <summary>
        /// Neither argument is checked here; LoadData passes the token to the service as given.
        /// </summary>
        public ProfileOverviewViewModel(string token, ApiService apiService)
        {
            _token = token;
            _apiService = apiService;
        }

        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, so every load
        /// refreshes the binding.
        /// </summary>
        public string ProfileOverview
        {
            get => _profileOverview;
            set
            {
                _profileOverview = value;
                OnPropertyChanged(nameof(ProfileOverview));
            }
        }

        /// <summary>
        /// The result replaces whatever text an earlier load left.
        /// </summary>
        public async Task LoadData()
        {
            ProfileOverview = await _apiService.GetProfileOverviewAsync(_token);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
