using System.Windows;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    /// <summary>
    /// The terms checklist: Accept is enabled once every point is ticked; it sets
    /// <see cref="UserInputStorage.HasAcceptedTerms"/> and closes with DialogResult true.
    /// </summary>
    public partial class ChecklistForm : Window
    {
        public ChecklistForm()
        {
            InitializeComponent();
            // Opening the form clears any earlier acceptance, so the terms must be accepted again
            // each time.
            UserInputStorage.HasAcceptedTerms = false;
        }

        /// <summary>
        /// IsChecked is bool?, so an indeterminate (null) box counts as unticked.
        /// </summary>
        private bool AllChecked =>
            SavedModelCheckBox.IsChecked == true
            && SectionBoxCheckBox.IsChecked == true
            && ReviewCheckBox.IsChecked == true
            && TermsCheckBox.IsChecked == true;

        private void CheckBox_Click(object sender, RoutedEventArgs e)
        {
            AcceptButton.IsEnabled = AllChecked;
        }

        private void AcceptButton_Click(object sender, RoutedEventArgs e)
        {
            // Checked again here so a stale button state cannot record acceptance.
            if (!AllChecked)
                return;
            UserInputStorage.HasAcceptedTerms = true;
            DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            UserInputStorage.HasAcceptedTerms = false;
            DialogResult = false;
        }
    }
}
