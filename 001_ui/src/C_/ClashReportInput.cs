using System.Drawing;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using SysColor = System.Drawing.Color;

namespace Run
{
    /// <summary>
    /// Asks the user to go on to upload the clash report (a CSV with S.No., Id1, Id2).
    /// </summary>
    public class ClashReportInput : Form
    {
        public ClashReportInput()
        {
            this.Text = "Clash Report";
            this.Size = new Size(420, 170);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.BackColor = SysColor.FromArgb(245, 245, 245);

            Label messageLabel = new Label
            {
                Text = "Upload the clash report (CSV with columns S.No., Id1, Id2).",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 70,
                Font = new Font("Poppins", 10, FontStyle.Bold),
                ForeColor = SysColor.FromArgb(51, 51, 51)
            };

            Button uploadButton = new Button
            {
                Text = "Upload",
                DialogResult = DialogResult.OK,
                Size = new Size(120, 35),
                Location = new Point(70, 80)
            };

            Button cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new Size(120, 35),
                Location = new Point(210, 80)
            };

            this.AcceptButton = uploadButton;
            this.CancelButton = cancelButton;
            this.Controls.Add(messageLabel);
            this.Controls.Add(uploadButton);
            this.Controls.Add(cancelButton);
        }

        /// <summary>
        /// Shows the dialog; OK means the user wants to pick the clash report.
        /// </summary>
        public DialogResult ShowUploadFileDialog()
        {
            return this.ShowDialog();
        }
    }
}
