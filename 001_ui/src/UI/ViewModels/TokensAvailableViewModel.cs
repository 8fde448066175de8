/*
 * Exposes the user's available token count for binding. The constructor starts LoadData without
 * awaiting it. LoadData fetches the profile JSON through ApiService, deserializes its
 * solvivoTokens field into TokensData, and assigns TokensAvailable. That setter raises
 * PropertyChanged, so a bound view updates once the request finishes.
 */
using RevitPlugin_Solvivo_rest.UI.Services;
using RevitPlugin_Solvivo_rest.UI.Views;
using System;
using System.ComponentModel;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace RevitPlugin_Solvivo_rest.UI.ViewModels
{
    public class TokensAvailableViewModel : INotifyPropertyChanged
    {
        private readonly ApiService _apiService;
        private readonly string _token;
        private int _tokensAvailable;

        public TokensAvailableViewModel(string token, ApiService apiService)
        {

            _token = token;
            _apiService = apiService;
            LoadData();
        }

        public int TokensAvailable
        {
            get => _tokensAvailable;
            set
            {
                _tokensAvailable = value;
                // Raised on every assignment, even when the value has not changed.
                OnPropertyChanged(nameof(TokensAvailable));
            }
        }

        public async Task LoadData()
        {
            var overviewJson = await _apiService.GetTokensAvailableAsync(_token);
            // Only the field named by the JsonPropertyName attribute on TokensData is mapped, and
            // all other profile fields are ignored.
            var tokensInfo = JsonSerializer.Deserialize<TokensData>(overviewJson);

            // Deserialize returns null when the body is the JSON literal null, and in that case
            // the count stays at 0.
            if(tokensInfo != null)
            {
                TokensAvailable = tokensInfo.Tokens;
            }
            
        }


        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Nested data shape used only for deserializing the token count from the profile response.
        /// </summary>
        public class TokensData
        {
            [System.Text.Json.Serialization.JsonPropertyName("solvivoTokens")]
            public int Tokens { get; set; }
        }
    }
}
