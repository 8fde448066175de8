using RevitPlugin_Solvivo_rest.UI.Services;
using System.ComponentModel;
using System.Threading.Tasks;

namespace RevitPlugin_Solvivo_rest.UI.ViewModels
{
    /// <summary>
    /// View model of <c>TokenHistoryView</c>: the user's token history as the backend returns it
    /// (GET api/UserData/history), or the error text of <see cref="ApiService"/>.
    /// </summary>
    public class TokenHistoryViewModel : INotifyPropertyChanged
    {
        private readonly ApiService _apiService;
        private readonly string _token;
        private string _tokenHistory;

        /// <summary>
        /// Neither argument is checked here; LoadData passes the token to the service as given.
        /// </summary>
        public TokenHistoryViewModel(string token, ApiService apiService)
        {
            _token = token;
            _apiService = apiService;
        }

        /// <summary>
        /// The setter raises PropertyChanged even when the value is unchanged, so every load
        /// refreshes the binding.
        /// </summary>
        public string TokenHistory
        {
            get => _tokenHistory;
            set
            {
                _tokenHistory = value;
                OnPropertyChanged(nameof(TokenHistory));
            }
        }

        /// <summary>
        /// The result replaces whatever text an earlier load left.
        /// </summary>
        public async Task LoadData()
        {
            TokenHistory = await _apiService.GetTokenHistoryAsync(_token);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
