/*
 * Builds a fixed-size modal dialog that collects a license key and a secret key. Every control is
 * placed at absolute pixel positions inside a white card whose borders are painted by hand. The
 * constructor calls BuildCard, which stacks a header, a divider and a body. BuildBody creates both
 * text boxes and the two buttons, and registers them as the form's accept and cancel buttons. The
 * Activate button carries DialogResult.OK, so the dialog closes with OK unless its click handler
 * finds a blank field and resets the result to None. Callers read the trimmed LicenseKey and
 * SecretKey once ShowDialog returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Run.UI.Forms
{
    internal sealed class LocalLicenseActivationForm : Form
    {
        // ── Color Palette ─────────────────────────────────────────────────────────
        private static readonly Color PageBackground  = Color.FromArgb(245, 245, 245);
        private static readonly Color CardBackground  = Color.White;
        private static readonly Color AccentGold      = Color.FromArgb(204, 154, 57);
        /// <summary>
        /// Only PrimaryButton uses this color, as its mouse-over color. AccentBrown serves both as
        /// the pressed color and as the header caption color.
        /// </summary>
        private static readonly Color AccentGoldHover = Color.FromArgb(184, 134, 42);
        private static readonly Color AccentBrown     = Color.FromArgb(139, 87,  42);
        private static readonly Color BorderColor     = Color.FromArgb(220, 224, 230);
        private static readonly Color PrimaryText     = Color.FromArgb(28,  33,  40);
        private static readonly Color SecondaryText   = Color.FromArgb(96,  107, 120);
        private static readonly Color InputBackground = Color.FromArgb(249, 250, 251);
        private static readonly Color BannerBack      = Color.FromArgb(253, 249, 240);
        private static readonly Color BannerBorder    = Color.FromArgb(237, 220, 175);
        private static readonly Color BannerText      = Color.FromArgb(120, 85,  20);

        /// <summary>
        /// These fields are assigned in BuildBody, which the constructor reaches through BuildCard.
        /// The properties and handlers below depend on them being set, so they are only valid after
        /// construction.
        /// </summary>
        private TextBox _licenseKeyTextBox;
        private TextBox _secretKeyTextBox;
        private CheckBox _showSecretKeyCheckBox;

        public string LicenseKey
        {
            // The text is trimmed, so input made only of spaces comes back as an empty string.
            // ActivateButton_Click validates this trimmed value, not the raw text.
            get { return _licenseKeyTextBox.Text.Trim(); }
        }

        public string SecretKey
        {
            get { return _secretKeyTextBox.Text.Trim(); }
        }

        public LocalLicenseActivationForm()
        {
            this.Text = "Activate MELDALOR";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            // The card is placed at (18, 18) and is 464 by 400, so this client size leaves an even
            // 18 px margin: 18 + 464 + 18 = 500 wide and 18 + 400 + 18 = 436 high.
            this.ClientSize = new Size(500, 436);
            this.BackColor = PageBackground;
            this.Font = new Font("Segoe UI", 9f, FontStyle.Regular, GraphicsUnit.Point);

            this.Controls.Add(BuildCard());
        }

        // ── Card layout ───────────────────────────────────────────────────────────

        private Panel BuildCard()
        {
            Panel card = new Panel
            {
                Location = new Point(18, 18),
                Size = new Size(464, 400),
                BackColor = CardBackground
            };

            // Thin border drawn via Paint
            card.Paint += (object _, PaintEventArgs e) =>
            {
                using (Pen pen = new Pen(BorderColor))
                {
                    // One pixel is taken off the width and height so the right and bottom edges
                    // are drawn inside the panel. Without it, those lines would fall just outside
                    // the visible area and only the top and left borders would show.
                    e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
                }
            };

            // Gold top accent bar
            card.Controls.Add(new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(464, 6),
                BackColor = AccentGold
            });

            // The vertical slots fit together exactly. The accent bar covers 0–6, the header
            // covers 6–110, the divider is at 110 and the body covers 111–400. Those are the
            // card's full 400 px, so resizing one section means shifting the others.
            card.Controls.Add(BuildHeader());
            card.Controls.Add(BuildHLine(110));
            card.Controls.Add(BuildBody());

            return card;
        }

        private Panel BuildHeader()
        {
            Panel header = new Panel
            {
                Location = new Point(0, 6),
                Size = new Size(464, 104),
                BackColor = CardBackground
            };

            header.Controls.Add(new Label
            {
                Text = "MELDALOR  ·  LICENSE ACTIVATION",
                AutoSize = true,
                Location = new Point(28, 16),
                Font = new Font("Segoe UI", 7.5f, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = AccentBrown,
                BackColor = Color.Transparent
            });

            header.Controls.Add(new Label
            {
                Text = "Activate MELDALOR",
                AutoSize = true,
                Location = new Point(26, 34),
                Font = new Font("Segoe UI Semibold", 17f, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = PrimaryText,
                BackColor = Color.Transparent
            });

            header.Controls.Add(new Label
            {
                Text = "Enter the License Key and Secret Key provided by your team.",
                AutoSize = true,
                Location = new Point(28, 74),
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = SecondaryText,
                BackColor = Color.Transparent
            });

            return header;
        }

        /// <summary>
        /// Builds a 1 px high rule across the full card width. It is used at 110 on the card and at
        /// 238 inside the body, so y is relative to whichever panel adds it.
        /// </summary>
        private static Panel BuildHLine(int y)
        {
            return new Panel
            {
                Location = new Point(0, y),
                Size = new Size(464, 1),
                BackColor = BorderColor
            };
        }

        private Panel BuildBody()
        {
            Panel body = new Panel
            {
                Location = new Point(0, 111),
                Size = new Size(464, 289),
                BackColor = CardBackground
            };

            // Info banner
            body.Controls.Add(BuildInfoBanner());

            // License Key
            body.Controls.Add(FieldLabel("License Key", new Point(28, 62)));
            // The width of 408 equals the card's 464 minus a 28 px margin on each side. It matches
            // the banner width, so the left and right edges line up.
            _licenseKeyTextBox = StyledTextBox(new Point(28, 80), 408);
            body.Controls.Add(_licenseKeyTextBox);

            // Secret Key
            body.Controls.Add(FieldLabel("Secret Key", new Point(28, 128)));
            _secretKeyTextBox = StyledTextBox(new Point(28, 146), 408);
            // The secret key starts masked. ShowSecretKeyCheckBox_CheckedChanged is the only place
            // that toggles this.
            _secretKeyTextBox.UseSystemPasswordChar = true;
            body.Controls.Add(_secretKeyTextBox);

            // Show secret key toggle
            _showSecretKeyCheckBox = new CheckBox
            {
                Text = "Show secret key",
                AutoSize = true,
                Location = new Point(30, 196),
                FlatStyle = FlatStyle.Flat,
                ForeColor = SecondaryText,
                BackColor = CardBackground,
                Font = new Font("Segoe UI", 8.8f, FontStyle.Regular, GraphicsUnit.Point),
                Cursor = Cursors.Hand
            };
            _showSecretKeyCheckBox.CheckedChanged += ShowSecretKeyCheckBox_CheckedChanged;
            body.Controls.Add(_showSecretKeyCheckBox);

            // Thin divider above buttons
            body.Controls.Add(BuildHLine(238));

            // Buttons
            Button cancelButton = SecondaryButton("Cancel", new Point(210, 251));
            // Cancel spans x 210–314 and Activate spans 324–454, leaving a 10 px gap between them
            // and 10 px before the card's right edge. Changing either width or text length means
            // recomputing both positions.
            Button activateButton = PrimaryButton("Activate License", new Point(324, 251));
            // Only Activate gets a click handler. Cancel closes through its DialogResult alone,
            // without validation.
            activateButton.Click += ActivateButton_Click;

            body.Controls.Add(cancelButton);
            body.Controls.Add(activateButton);

            // Because this is the AcceptButton, pressing Enter clicks Activate, so keyboard
            // submission runs the same validation. Pressing Esc triggers Cancel and closes the
            // dialog with DialogResult.Cancel.
            this.AcceptButton = activateButton;
            this.CancelButton = cancelButton;

            return body;
        }

        private static Panel BuildInfoBanner()
        {
            Panel banner = new Panel
            {
                Location = new Point(28, 16),
                Size = new Size(408, 34),
                BackColor = BannerBack
            };

            banner.Paint += (object _, PaintEventArgs e) =>
            {
                using (Pen pen = new Pen(BannerBorder))
                {
                    // The banner border uses the same minus-one adjustment as the card border, so
                    // all four edges stay inside the 408 by 34 banner.
                    e.Graphics.DrawRectangle(pen, 0, 0, banner.Width - 1, banner.Height - 1);
                }
            };

            banner.Controls.Add(new Label
            {
                Text = "ℹ  This activation is tied to the current machine.",
                AutoSize = true,
                Location = new Point(10, 9),
                Font = new Font("Segoe UI", 8.5f, FontStyle.Regular, GraphicsUnit.Point),
                ForeColor = BannerText,
                BackColor = Color.Transparent
            });

            return banner;
        }

        /// <summary>
        /// The label's background is set to the card's white rather than transparent. This works
        /// because every field label sits directly on the white body panel.
        /// </summary>
        private static Label FieldLabel(string text, Point loc)
        {
            return new Label
            {
                Text = text,
                AutoSize = true,
                Location = loc,
                Font = new Font("Segoe UI Semibold", 8.5f, FontStyle.Bold, GraphicsUnit.Point),
                ForeColor = PrimaryText,
                BackColor = CardBackground
            };
        }

        private static TextBox StyledTextBox(Point loc, int width)
        {
            return new TextBox
            {
                Location = loc,
                Size = new Size(width, 36),
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = InputBackground,
                ForeColor = PrimaryText,
                Font = new Font("Segoe UI", 10f, FontStyle.Regular, GraphicsUnit.Point)
            };
        }

        private static Button PrimaryButton(string text, Point loc)
        {
            // Setting DialogResult to OK on the button makes a click close a modal dialog with OK.
            // ActivateButton_Click can cancel that close by resetting the form's result.
            Button btn = new Button
            {
                Text = text,
                DialogResult = DialogResult.OK,
                Size = new Size(130, 34),
                Location = loc,
                FlatStyle = FlatStyle.Flat,
                BackColor = AccentGold,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold, GraphicsUnit.Point),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            // A zero border gives the flat gold button no outline. The hover and pressed colors
            // replace the default flat-style highlight.
            btn.FlatAppearance.BorderSize = 0;
            btn.FlatAppearance.MouseOverBackColor = AccentGoldHover;
            btn.FlatAppearance.MouseDownBackColor = AccentBrown;
            return btn;
        }

        private static Button SecondaryButton(string text, Point loc)
        {
            // This is the Cancel counterpart. Its Cancel result closes the dialog directly, and
            // its one-pixel border in BorderColor sets it apart from the borderless primary
            // button.
            Button btn = new Button
            {
                Text = text,
                DialogResult = DialogResult.Cancel,
                Size = new Size(104, 34),
                Location = loc,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.White,
                ForeColor = PrimaryText,
                Font = new Font("Segoe UI Semibold", 8.8f, FontStyle.Bold, GraphicsUnit.Point),
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand
            };
            btn.FlatAppearance.BorderColor = BorderColor;
            btn.FlatAppearance.BorderSize = 1;
            btn.FlatAppearance.MouseOverBackColor = Color.FromArgb(246, 247, 249);
            btn.FlatAppearance.MouseDownBackColor = Color.FromArgb(238, 240, 243);
            return btn;
        }

        // ── Event handlers ────────────────────────────────────────────────────────

        private void ShowSecretKeyCheckBox_CheckedChanged(object sender, System.EventArgs e)
        {
            // The checkbox state is inverted: checked shows plain text and unchecked shows the
            // system password character.
            _secretKeyTextBox.UseSystemPasswordChar = !_showSecretKeyCheckBox.Checked;
        }

        private void ActivateButton_Click(object sender, System.EventArgs e)
        {
            // Both properties are already trimmed, so this rejects fields that are empty or hold
            // only whitespace. Either one being blank triggers the warning.
            if (string.IsNullOrWhiteSpace(LicenseKey) || string.IsNullOrWhiteSpace(SecretKey))
            {
                MessageBox.Show(
                    "Both License Key and Secret Key are required.",
                    "Activation Required",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);

                // By the time the click handler runs, the button has already set the form's result
                // to OK. Resetting it to None keeps the dialog open so the user can fill in the
                // missing key. Without this line, the warning would show and the dialog would
                // still close with OK and empty keys.
                this.DialogResult = DialogResult.None;
            }
        }
    }
}
