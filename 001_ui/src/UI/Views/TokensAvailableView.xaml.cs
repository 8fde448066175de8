/*
 * Shows available tokens: the constructor builds a TokensAvailableViewModel from the token and
 * ApiService, makes it the DataContext, and loads its data when the control is loaded.
 */
using RevitPlugin_Solvivo_rest.UI.ViewModels;
using RevitPlugin_Solvivo_rest.UI.Services;
using System.Windows.Controls;
using RevitPlugin_Solvivo_rest.UI.Views;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class TokensAvailableView : UserControl
    {
        private readonly TokensAvailableViewModel _viewModel;

        public TokensAvailableView(string token, ApiService apiService)
        {
            InitializeComponent();
            _viewModel = new TokensAvailableViewModel(token, apiService);
            DataContext = _viewModel;

            // Loaded can fire more than once, and each time reloads the data.
            this.Loaded += async (s, e) => await _viewModel.LoadData();
        }
    }
}
