/*
 * A login dialog that builds its whole interface in code and keeps the login token in the Windows
 * credential store under the target "RevitUserToken". When constructed, it checks any stored token
 * with the authentication service, and otherwise tries to resume a pending login. A Login click
 * runs a full, cancellable authentication. Every successful path writes the token and email
 * through SaveLoginCredentials, then calls CompleteLogin and closes the dialog. One shared
 * cancellation source lets a new click or closing the form cancel the attempt in progress.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using CredentialManagement;
using System.Threading;
using Services;


namespace Run
{
    public class LoginForm : Form
    {
        private Button loginButton;
        private Label emailLabel;
        private Label welcomeLabel;
        private PictureBox logoPictureBox;
        private Panel buttonPanel;
        private Panel mainPanel;
        private FlowLayoutPanel flowPanel;
        /// <summary>
        /// Holds the source for the current Login click. It is cancelled and replaced on each
        /// click, and cancelled, disposed and set to null when the form closes.
        /// </summary>
        private CancellationTokenSource authCancellationTokenSource;

        /// <summary>
        /// Stays false unless one of the login paths reaches CompleteLogin.
        /// </summary>
        public bool IsLoggedIn { get; private set; }

        public LoginForm()
        {
            InitializeComponent();
            // This is async void, so the constructor returns before verification finishes, and the
            // form may close itself shortly after it is shown.
            CheckExistingToken();
        }

        /// <summary>
        /// If the logo resource is missing, a message box is shown and the layout goes on without
        /// the logo. The Resize handler re-centres the button row whenever the form changes size.
        /// </summary>
        private void InitializeComponent()
        {
            // Background
            this.Text = "SOLVIVO Login";
            this.Size = new Size(600, 400);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(245, 245, 245);

            // Main panel
            mainPanel = new Panel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(20),
                BackColor = Color.White
            };

            // Button panel
            buttonPanel = new Panel
            {
                Dock = DockStyle.Bottom,
                Height = 80,
                BackColor = Color.FromArgb(240, 240, 240)
            };

            flowPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                AutoSize = true,
                Padding = new Padding(0),
                Margin = new Padding(0),
                AutoSizeMode = AutoSizeMode.GrowAndShrink
            };

            string resourceName = "RevitPlugin_Solvivo_rest.resources.logo.jpeg";
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    logoPictureBox = new PictureBox
                    {
                        Image = LoadDetachedImage(stream),
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Dock = DockStyle.Top,
                        Height = 100,
                        BackColor = Color.Transparent
                    };
                    mainPanel.Controls.Add(logoPictureBox);
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Image resource not found.");
                }
            }

            // Solnetro Label
            Label solnetroLabel = new Label
            {
                Text = "Made With ♡ by Solnetro",
                Font = new Font("Poppins", 10, FontStyle.Regular),
                ForeColor = Color.FromArgb(204, 154, 57), // Gold color
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 30,
                Padding = new Padding(0, 5, 0, 5)
            };
            mainPanel.Controls.Add(solnetroLabel);

            // Welcome label
            welcomeLabel = new Label
            {
                Text = "Welcome to SOLVIVO",
                Font = new Font("Poppins", 18, FontStyle.Bold),
                ForeColor = Color.FromArgb(204, 154, 57),
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 50
            };
            mainPanel.Controls.Add(welcomeLabel);

            // Email label
            emailLabel = new Label
            {
                Text = "Not logged in",
                Font = new Font("Poppins", 10),
                ForeColor = Color.Gray,
                Dock = DockStyle.Top,
                TextAlign = ContentAlignment.MiddleCenter,
                Height = 30,
                Visible = false
            };
            mainPanel.Controls.Add(emailLabel);

            // Login button with modern styling
            loginButton = CreateStyledButton("Login");
            loginButton.Click += LoginButton_Click;
            flowPanel.Controls.Add(loginButton);

            buttonPanel.Controls.Add(flowPanel);

            // Add panels to form
            this.Controls.Add(buttonPanel);
            this.Controls.Add(mainPanel);

            // Center flow panel
            CenterFlowPanel();
            this.Resize += (s, e) => CenterFlowPanel();
        }

        /// <summary>
        /// Image.FromStream needs its stream to stay open for the image's lifetime. Copying into a
        /// new Bitmap lets the caller's using block dispose both the resource stream and the source
        /// image.
        /// </summary>
        private static Image LoadDetachedImage(Stream stream)
        {
            using (Image source = Image.FromStream(stream))
            {
                return new Bitmap(source);
            }
        }

        /// <summary>
        /// Each button paints itself as a rounded gradient. Its hover state lives in a local that
        /// the Paint, MouseEnter and MouseLeave handlers capture.
        /// </summary>
        private Button CreateStyledButton(string text)
        {
            var Button = new Button
            {
                Text = text,
                Width = 140,
                Height = 45,
                FlatStyle = FlatStyle.Flat,
                Margin = new Padding(10),
                Font = new Font("Poppins", 11, FontStyle.Bold)
            };

            Button.FlatAppearance.BorderSize = 0;
            Button.BackColor = Color.Transparent; // Handled by custom paint

            // Gradient and rounded corners
            Color normalTopColor = Color.FromArgb(204, 154, 57);
            Color normalBottomColor = Color.FromArgb(163, 123, 46);
            Color hoverTopColor = Color.FromArgb(240, 180, 60);
            Color hoverBottomColor = Color.FromArgb(204, 154, 57);
            Color textColor = Color.White;

            // Captured by the closures below, so each button made here keeps its own hover flag.
            bool isHovering = false;

            Button.Paint += (sender, e) =>
            {
                var btn = sender as Button;
                if (btn != null)
                {
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;

                    // Arcs of diameter 20 go at each corner, clockwise from the top left. For a
                    // 140x45 button, the right arcs start at x=120 and the bottom arcs at y=25.
                    int borderRadius = 20;
                    GraphicsPath path = new GraphicsPath();
                    path.AddArc(0, 0, borderRadius, borderRadius, 180, 90);
                    path.AddArc(btn.Width - borderRadius, 0, borderRadius, borderRadius, 270, 90);
                    path.AddArc(btn.Width - borderRadius, btn.Height - borderRadius, borderRadius, borderRadius, 0, 90);
                    path.AddArc(0, btn.Height - borderRadius, borderRadius, borderRadius, 90, 90);
                    path.CloseFigure();

                    // Setting the region clips drawing and mouse hits to the rounded shape.
                    btn.Region = new Region(path);

                    Color topColor = isHovering ? hoverTopColor : normalTopColor;
                    Color bottomColor = isHovering ? hoverBottomColor : normalBottomColor;

                    // An angle of 90 degrees runs the gradient from top to bottom.
                    using (LinearGradientBrush brush = new LinearGradientBrush(
                        btn.ClientRectangle, topColor, bottomColor, 90F))
                    {
                        e.Graphics.FillPath(brush, path);
                    }

                    // The filled path covers the default text, so the text is drawn again over the
                    // gradient.
                    TextRenderer.DrawText(e.Graphics, btn.Text, btn.Font,
                        btn.ClientRectangle, textColor,
                        TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                }
            };

            Button.MouseEnter += (sender, e) =>
            {
                isHovering = true;
                Button.Cursor = Cursors.Hand;
                // Forces a repaint so the Paint handler picks up the new hover colours.
                Button.Invalidate();
            };

            Button.MouseLeave += (sender, e) =>
            {
                isHovering = false;
                Button.Cursor = Cursors.Default;
                Button.Invalidate();
            };

            return Button;
        }

        private void CenterFlowPanel()
        {
            // Centres the row in the button panel. With one 140x45 button and its 10-pixel
            // margins, the preferred size is 160x65. In the 80-pixel-high panel that gives
            // y=(80-65)/2=7.
            flowPanel.Location = new Point(
                (buttonPanel.ClientSize.Width - flowPanel.PreferredSize.Width) / 2,
                (buttonPanel.ClientSize.Height - flowPanel.PreferredSize.Height) / 2
            );
        }

        /// <summary>
        /// The stored token is tried first. Only if it is missing or fails verification does the
        /// method try to resume a pending login.
        /// </summary>
        private async void CheckExistingToken()
        {
            var authService = new AuthenticationService();

            using (var cred = new Credential())
            {
                cred.Target = "RevitUserToken";
                if (cred.Load())
                {
                    var status = await authService.VerifyToken(cred.Password);
                    // The form can be disposed while the await is running, so every continuation
                    // checks IsDisposed before touching controls.
                    if (status && !this.IsDisposed)
                    {
                        CompleteLogin(cred.Username);
                        System.Windows.Forms.MessageBox.Show("Already logged in.", "Information");
                        this.Close();
                        return;
                    }
                }
            }

            if (this.IsDisposed)
            {
                return;
            }

            // The resume attempt runs with no cancellation and is not tied to
            // authCancellationTokenSource.
            var resumedLoginStatus = await authService.TryResumePendingLogin(CancellationToken.None);
            // The && chain short-circuits, so credentials are saved only when the status is
            // Authenticated and the form is still alive.
            if (!this.IsDisposed && resumedLoginStatus == AuthenticationStatus.Authenticated
                && SaveLoginCredentials(authService.JwtToken, authService.email))
            {
                CompleteLogin(authService.email);
                System.Windows.Forms.MessageBox.Show("Login successful!", "Authentication Successful");
                this.Close();
            }
        }

        private async void LoginButton_Click(object sender, EventArgs e)
        {
            // Cancels any earlier attempt still running, so only the latest click's token is live.
            ReplaceAuthCancellationTokenSource();
            var cancellationToken = authCancellationTokenSource.Token;
            loginButton.Enabled = false;
            loginButton.Text = "Waiting...";

            try
            {
                var authService = new AuthenticationService();
                var status = await authService.Authenticate(cancellationToken);

                // Cancellation is checked even when Authenticate returns normally, so a cancelled
                // attempt never stores a token.
                if (cancellationToken.IsCancellationRequested)
                {
                    if (!this.IsDisposed)
                    {
                        System.Windows.Forms.MessageBox.Show("Login was canceled.", "Authentication Canceled");
                    }

                    return;
                }

                // If the status is Authenticated but saving fails, the status matches neither
                // Pending nor Expired, so the user sees the generic failure message.
                if (status == AuthenticationStatus.Authenticated
                    && SaveLoginCredentials(authService.JwtToken, authService.email))
                {
                    CompleteLogin(authService.email);
                    System.Windows.Forms.MessageBox.Show("Login successful!", "Authentication Successful");
                    this.Close();
                }
                else if (status == AuthenticationStatus.Pending)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "Login is still pending. Complete sign-in in the browser, then click Login again.",
                        "Authentication Pending");
                }
                else if (status == AuthenticationStatus.Expired)
                {
                    System.Windows.Forms.MessageBox.Show(
                        "The previous login session expired. Please click Login again.",
                        "Authentication Expired");
                }
                else
                {
                    System.Windows.Forms.MessageBox.Show("Login failed. Please try again.", "Authentication Error");
                }
            }
            catch (OperationCanceledException)
            {
                if (!this.IsDisposed)
                {
                    System.Windows.Forms.MessageBox.Show("Login was canceled.", "Authentication Canceled");
                }
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show($"Login failed: {ex.Message}", "Authentication Error");
            }
            finally
            {
                // The button is restored on every exit path, unless the form has already been
                // disposed.
                if (!this.IsDisposed)
                {
                    loginButton.Enabled = true;
                    loginButton.Text = "Login";
                }
            }
        }

        /// <summary>
        /// Returns true only when the token is non-empty, was saved, and can be loaded back with a
        /// non-empty password. Each failure reports an error and returns false.
        /// </summary>
        private bool SaveLoginCredentials(string jwtToken, string email)
        {
            if (string.IsNullOrEmpty(jwtToken))
            {
                InputOutput.Error("Authentication failed or token was not received.");
                return false;
            }

            // The session token is cleared before storing, so the new stored credential replaces
            // any cached session value.
            SessionManager.ClearSessionJwtToken();

            using (var cred = new Credential())
            {
                cred.Target = "RevitUserToken";
                // The existing entry is deleted before the new values are written.
                cred.Delete();
                cred.Username = email;
                cred.Password = jwtToken;
                cred.Type = CredentialType.Generic;
                cred.PersistanceType = PersistanceType.LocalComputer;
                if (!cred.Save())
                {
                    InputOutput.Error("Failed to save login credentials.");
                    return false;
                }
            }

            // A fresh Credential reloads the entry to confirm the store really holds it.
            using (var cred = new Credential())
            {
                cred.Target = "RevitUserToken";
                if (!cred.Load() || string.IsNullOrEmpty(cred.Password))
                {
                    InputOutput.Error("Credentials could not be read back after saving.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// The only place IsLoggedIn becomes true. It also shows the email label, which is hidden
        /// until then.
        /// </summary>
        private void CompleteLogin(string email)
        {
            IsLoggedIn = true;
            emailLabel.Text = $"Logged in as: {email}";
            emailLabel.Visible = true;
        }

        private void ReplaceAuthCancellationTokenSource()
        {
            if (authCancellationTokenSource != null)
            {
                authCancellationTokenSource.Cancel();
                authCancellationTokenSource.Dispose();
            }

            authCancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Cancels any login still running, so its continuation sees cancellation. Setting the
        /// field to null stops a later close or click from cancelling a disposed source.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (authCancellationTokenSource != null)
            {
                authCancellationTokenSource.Cancel();
                authCancellationTokenSource.Dispose();
                authCancellationTokenSource = null;
            }

            base.OnFormClosing(e);
        }
    }
}
