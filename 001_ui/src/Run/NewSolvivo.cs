/*
 * Defines the WinForms dialogs shown around the Revit commands: a choice between two execution
 * types, a yes/no alignment prompt, a cancellable loading window, a fixed loading message for
 * clash processing, and a progress window. The choice dialogs store the user's answer in a
 * property, set DialogResult to OK and close, so a caller runs ShowDialog and then reads the
 * property. The loading and progress forms have update methods that check InvokeRequired and
 * re-enter themselves through Invoke, so background work can change their text and bar without
 * touching controls from another thread.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using W = System.Windows;
using SysColor = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using Point = System.Drawing.Point;
namespace Run
{
    /// <summary>
    /// Represents the choice form for execution types in the Revit UI
    /// </summary>
    public class ExecutionChoiceForm : Form
    {
        private ExternalCommandData _commandData;
        private ElementSet _elements;

        /// <summary>
        /// Gets the execution type selected by the user in the form
        /// </summary>
        public ExecutionType ExecutionType { get; private set; }

        /// <summary>
        /// Constructor for the choice form showing the two execution type options
        /// in the Revit UI
        /// </summary>
        /// <param name="commandData">Revit command data</param>
        /// <param name="elements">Revit element set</param>
        public ExecutionChoiceForm(ExternalCommandData commandData, ElementSet elements)
        {
            // Form Setup
            this.Text = "Execution Choice";
            // The fixed 300-pixel width fits both buttons, which sit at x 10 and 140 and are 120
            // wide each, ending at x 260.
            this.Width = 300;
            this.Height = 200;
            this.StartPosition = FormStartPosition.CenterParent;
            // TopMost keeps the dialog above the Revit window while it waits for a choice.
            this.TopMost = true;
            _commandData = commandData;
            _elements = elements;

            // Create buttons
            Button asyncExecutionButton = new Button
            {
                Text = "Movement Prediction",
                Location = new Point(10, 10),
                Size = new Size(120, 40)
            };

            Button bendExecutionButton = new Button
            {
                Text = "Bend Prediction",
                Location = new Point(140, 10),
                Size = new Size(120, 40)
            };

            // Button click events
            asyncExecutionButton.Click += (sender, e) =>
            {
                // Closing through the title bar leaves ExecutionType at its enum default and
                // DialogResult at Cancel, so callers should check for OK before trusting
                // ExecutionType.
                ExecutionType = ExecutionType.Async;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            bendExecutionButton.Click += (sender, e) =>
            {
                // The Bend Prediction button maps to ExecutionType.BendAsync, and the Movement
                // Prediction button maps to ExecutionType.Async.
                ExecutionType = ExecutionType.BendAsync;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            // Add buttons to form
            this.Controls.Add(asyncExecutionButton);
            this.Controls.Add(bendExecutionButton);
        }
    }

    public class AlignmentPromptForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Both Yes and No end with DialogResult OK, so this flag is the only thing that tells the
        /// two answers apart. It stays false if the window is closed any other way.
        /// </summary>
        public bool IsNorthSouthAligned { get; private set; }

        public AlignmentPromptForm()
        {
            this.Text = "Project Alignment";
            this.Width = 300;
            this.Height = 200;
            this.StartPosition = FormStartPosition.CenterParent;
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = SysColor.FromArgb(245, 245, 245);

            // The label is docked to the top with a height of 60, so the buttons placed at y 90
            // sit clear below the question.
            Label messageLabel = new Label
            {
                Text = "Is the project North-South aligned?",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 60,
                Font = new Font("Poppins", 11, System.Drawing.FontStyle.Bold),
                ForeColor = SysColor.FromArgb(51, 51, 51)
            };

            // Both buttons also carry DialogResult OK, and their Click handlers set the flag that
            // the caller reads.
            Button yesButton = new Button
            {
                Text = "Yes",
                DialogResult = DialogResult.OK,
                Size = new Size(120, 40),
                Location = new Point(30, 90),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black,
            };

            // At x 150 the No button ends at x 270, inside the 300-pixel form and next to Yes,
            // which spans x 30 to 150.
            Button noButton = new Button
            {
                Text = "No",
                DialogResult = DialogResult.OK,
                Size = new Size(120, 40),
                Location = new Point(150, 90),
                BackColor = System.Drawing.Color.White,
                ForeColor = System.Drawing.Color.Black
            };

            yesButton.Click += (s, e) =>
           {
               IsNorthSouthAligned = true;
               this.DialogResult = DialogResult.OK;
               this.Close();
           };

            noButton.Click += (s, e) =>
            {
                IsNorthSouthAligned = false;
                this.DialogResult = DialogResult.OK;
                this.Close();
            };

            this.Controls.Add(messageLabel);
            this.Controls.Add(yesButton);
            this.Controls.Add(noButton);
        }
    }

    public class LoadingForm : Form
    {
        /// <summary>
        /// Each form gets its own source. Work started alongside the form should take its Token and
        /// check it, because the form only signals cancellation and never stops that work itself.
        /// </summary>
        public CancellationTokenSource CancellationTokenSource { get; private set; } = new CancellationTokenSource();
        private Label messageLabel;
        private Button cancelButton;

        public LoadingForm(string message = "Simulating Geometry... Please wait.")
        {
            this.Text = "Loading";
            this.Size = new Size(400, 150);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // With the control box hidden, the title bar has no close button, so the Cancel button
            // is the user's only way out.
            this.ControlBox = false;
            this.BackColor = SysColor.FromArgb(245, 245, 245);

            messageLabel = new Label
            {
                Text = message,
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Poppins", 12, System.Drawing.FontStyle.Bold),
                ForeColor = SysColor.FromArgb(51, 51, 51)
            };
            this.Controls.Add(messageLabel);

            cancelButton = new Button
            {
                Text = "Cancel",
                Dock = DockStyle.Bottom,
                Height = 30
            };
            cancelButton.Click += (s, e) =>
            {
                // Cancellation is requested before the window closes, so the token already reports
                // it by the time the form is gone.
                CancellationTokenSource.Cancel();
                this.Close();
            };

            this.Controls.Add(cancelButton);
        }

        public void UpdateMessage(string message)
        {
            // InvokeRequired is true when the caller is not on the thread that created the form.
            // Invoke runs this same method again on that thread and waits for it, and the return
            // stops the label from being set from the wrong thread.
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(UpdateMessage), new object[] { message });
                return;
            }
            messageLabel.Text = message;
        }
    }

    public class LoadingFormSystemBend : Form
    {
        private Label messageLabel;

        /// <summary>
        /// There is no cancel button and no control box, so only code can close this form.
        /// </summary>
        public LoadingFormSystemBend()
        {
            this.Text = "Loading";
            this.Size = new Size(400, 150);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ControlBox = false;
            this.BackColor = SysColor.FromArgb(245, 245, 245);

            messageLabel = new Label
            {
                Text = "Processing the clashes... Please wait.",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Fill,
                Font = new Font("Poppins", 12, System.Drawing.FontStyle.Bold),
                ForeColor = SysColor.FromArgb(51, 51, 51)
            };
            this.Controls.Add(messageLabel);
        }
    }

    public class ElementProgressBarForm : Form
    {
        private ProgressBar progressBar;
        private Label progressLabel;

        public ElementProgressBarForm()
        {
            this.Text = "Processing";
            this.Size = new System.Drawing.Size(300, 100);
            this.StartPosition = FormStartPosition.CenterScreen;

            // Maximum 100 with the default Minimum of 0 makes the bar a percentage. For example,
            // 37 of 50 elements done should be passed as 74.
            progressBar = new ProgressBar
            {
                Dock = DockStyle.Top,
                Style = ProgressBarStyle.Continuous,
                Maximum = 100
            };
            this.Controls.Add(progressBar);

            progressLabel = new Label
            {
                Dock = DockStyle.Top,
                Text = "Starting...",
                TextAlign = ContentAlignment.MiddleCenter
            };
            this.Controls.Add(progressLabel);
        }

        public void UpdateProgress(int value, string message)
        {
            if (this.InvokeRequired)
            {
                // The call re-enters UpdateProgress on the UI thread with the same value and
                // message, blocking the worker until the update is applied.
                this.Invoke(new Action<int, string>(UpdateProgress), new object[] { value, message });
                return;
            }
            // A value outside 0 to 100 makes the ProgressBar.Value setter throw
            // ArgumentOutOfRangeException, so callers must clamp or scale their counts first.
            progressBar.Value = value;
            progressLabel.Text = message;
        }

        /// <summary>
        /// CloseForm follows the same marshalling pattern, so a worker thread can close the window
        /// when processing ends.
        /// </summary>
        public void CloseForm()
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action(CloseForm));
                return;
            }
            this.Close();
        }
    }
}
