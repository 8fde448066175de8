using System.Drawing;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using SysColor = System.Drawing.Color;

namespace Run
{
    /// <summary>
    /// Yes/No question before the predictions are applied to the linked models.
    /// </summary>
    public class ClashImplementationInput : Form
    {
        private readonly Label messageLabel;

        public ClashImplementationInput()
        {
            this.Text = "Implement Predictions";
            this.Size = new Size(460, 190);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.BackColor = SysColor.FromArgb(245, 245, 245);

            messageLabel = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 90,
                Font = new Font("Poppins", 10, FontStyle.Bold),
                ForeColor = SysColor.FromArgb(51, 51, 51)
            };

            Button yesButton = new Button
            {
                Text = "Yes",
                DialogResult = DialogResult.OK,
                Size = new Size(120, 35),
                Location = new Point(90, 100)
            };

            Button noButton = new Button
            {
                Text = "No",
                DialogResult = DialogResult.Cancel,
                Size = new Size(120, 35),
                Location = new Point(230, 100)
            };

            this.AcceptButton = yesButton;
            this.CancelButton = noButton;
            this.Controls.Add(messageLabel);
            this.Controls.Add(yesButton);
            this.Controls.Add(noButton);
        }

        /// <summary>
        /// Shows <paramref name="message"/>; OK means "Yes".
        /// </summary>
        public DialogResult ShowUploadFileDialog(string message)
        {
            messageLabel.Text = message;
            return this.ShowDialog();
        }
    }
}
