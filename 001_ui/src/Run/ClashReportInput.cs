using System.Windows.Forms;

namespace Run
{
    /// <summary>
    /// Asks the user to go on to upload the clash report (a CSV with S.No., Id1, Id2); OK means go on.
    /// </summary>
    public class ClashReportInput
    {
        /// <summary>
        /// Returns the pressed button unchanged; only OK means go on, and no file is read here.
        /// </summary>
        public DialogResult ShowUploadFileDialog() =>
            MessageBox.Show("Upload the clash report (CSV with columns S.No., Id1, Id2).", "Clash Report", MessageBoxButtons.OKCancel);
    }
}
