using System;
using System.Drawing;
using System.Windows.Forms;
using Form = System.Windows.Forms.Form;
using SysColor = System.Drawing.Color;

namespace Run
{
    /// <summary>
    /// Stage list shown while the predictions are applied to the linked models: one row per stage with its status.
    /// The form runs on a thread of its own (ShowDialog inside Task.Run), so every change is marshalled to it.
    /// </summary>
    public class ProgressForm : Form
    {
        private readonly ListView stageList;
        /// <summary>
        /// Volatile because Close sets it on the caller's thread while OnShown reads it on the
        /// form's thread.
        /// </summary>
        private volatile bool closeRequested;

        public ProgressForm()
        {
            this.Text = "Implementing Predictions";
            this.Size = new Size(520, 260);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // There are no title-bar buttons, so the dialog is closed from code through Close.
            this.ControlBox = false;
            this.TopMost = true;
            this.BackColor = SysColor.FromArgb(245, 245, 245);

            stageList = new ListView
            {
                Dock = DockStyle.Fill,
                View = View.Details,
                FullRowSelect = true,
                HeaderStyle = ColumnHeaderStyle.Nonclickable,
                Font = new Font("Poppins", 10, FontStyle.Regular)
            };
            stageList.Columns.Add("Stage", 340);
            stageList.Columns.Add("Status", 150);
            this.Controls.Add(stageList);
        }

        public void AddStage(string stage, string status)
        {
            OnFormThread(() => stageList.Items.Add(new ListViewItem(new[] { stage, status })));
        }

        public void EditStage(int index, string stage, string status)
        {
            OnFormThread(() =>
            {
                // An index past the last row is ignored rather than thrown, so a stage has to be
                // added before it is edited or updated.
                if (index < 0 || index >= stageList.Items.Count) return;
                stageList.Items[index].SubItems[0].Text = stage;
                stageList.Items[index].SubItems[1].Text = status;
            });
        }

        public void UpdateStage(int index, string status)
        {
            OnFormThread(() =>
            {
                if (index < 0 || index >= stageList.Items.Count) return;
                stageList.Items[index].SubItems[1].Text = status;
            });
        }

        /// <summary>
        /// Closes the form from any thread.
        /// </summary>
        public new void Close()
        {
            closeRequested = true;
            // The flag is set first, so a form whose handle does not exist yet is still closed by
            // OnShown once it appears.
            if (this.IsHandleCreated) OnFormThread(() => base.Close());
        }

        /// <summary>
        /// A Close that came before the form was shown closes it as soon as it shows.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (closeRequested) base.Close();
        }

        private void OnFormThread(Action action)
        {
            try
            {
                if (this.IsDisposed) return;
                // Before the handle exists there is no form thread to post to, so the action runs
                // on the caller's thread.
                if (this.IsHandleCreated && this.InvokeRequired)
                    this.BeginInvoke(action);
                else
                    action();
            }
            catch (Exception ex)
            {
                // Errors raised while posting or running the action here are logged instead of
                // reaching the caller.
                InputOutput.Log("ProgressForm: " + ex.Message);
            }
        }
    }
}
