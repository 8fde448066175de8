using System.Windows.Forms;

namespace Run
{
    /// <summary>
    /// Yes/No question before the predictions are applied to the linked models; "Yes" answers OK.
    /// </summary>
    public class ClashImplementationInput
    {
        /// <summary>
        /// Yes becomes OK and No becomes Cancel, so this dialog returns the same values as an
        /// OK/Cancel box.
        /// </summary>
        public DialogResult ShowUploadFileDialog(string message) =>
            MessageBox.Show(message, "Implement Predictions", MessageBoxButtons.YesNo) == DialogResult.Yes ? DialogResult.OK : DialogResult.Cancel;
    }
}
