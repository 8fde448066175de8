/*
 * Shows the token history: the constructor builds a TokenHistoryViewModel from the token and
 * ApiService, makes it the DataContext, and loads its data when the control is loaded.
 */
using System.Windows.Controls;
using RevitPlugin_Solvivo_rest.UI.Services;
using RevitPlugin_Solvivo_rest.UI.ViewModels;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class TokenHistoryView : UserControl
    {
        private readonly TokenHistoryViewModel _viewModel;

        public TokenHistoryView(string token, ApiService apiService)
        {
            InitializeComponent();
            _viewModel = new TokenHistoryViewModel(token, apiService);
            DataContext = _viewModel;

            // This runs on every Loaded event, including re-attachment.
            this.Loaded += async (s, e) => await _viewModel.LoadData();
        }
    }
}
