/*
 * Reads and writes maintenance gaps, per-system maximum movements and bend-angle limits, keeping
 * them in two JSON files under the common application data folder and showing them in text boxes.
 * The constructor fills the boxes in this order: gaps, then angles, then maximum movements, which
 * come from the same file as the gaps. Saving parses every box, writes the main file and then the
 * angle file, reports success and closes. The JSON itself uses the invariant culture, but box text
 * is formatted and parsed with the current culture.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using System.Windows;

namespace RevitPlugin_Solvivo_rest.UI.Views.Settings
{
    public partial class MaintenanceSettingsWindow : Window
    {
        /// <summary>
        /// Read by LoadSettings and LoadMaxMovementSettings and written by SaveSettings_Click, so
        /// gaps and maximum movements share this one file.
        /// </summary>
        private readonly string settingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolnetroAI",
            "maintenance_settings.json");

        /// <summary>
        /// Angles are kept in a separate file that only LoadAngleSettings and SaveAngleSettings
        /// touch.
        /// </summary>
        private readonly string angleSettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "SolnetroAI",
            "bend_angle_settings.json");

        public MaintenanceSettingsWindow()
        {
            InitializeComponent();
            // LoadSettings and LoadMaxMovementSettings each read and deserialize the main file on
            // their own, so an unreadable file shows two error boxes.
            LoadSettings();
            LoadAngleSettings();
            LoadMaxMovementSettings();

            // Load the window icon
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("RevitPlugin_Solvivo_rest.resources.logo.ico"))
            {
                // Without the embedded resource, the window keeps its default icon.
                if (stream != null)
                {
                    // OnLoad decodes the whole image at once, so the frame stays usable after the
                    // using block disposes the stream.
                    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream,
                        System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                        System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
                    this.Icon = decoder.Frames[0];
                }
            }
        }

        private void LoadSettings()
        {
            try
            {
                // A missing file leaves the four gap boxes with their XAML text, because no
                // defaults are applied here.
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    var jsonSettings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };
                    // A file holding JSON null deserializes to null, which leaves the boxes
                    // unchanged.
                    var settings = JsonConvert.DeserializeObject<MaintenanceSettings>(json, jsonSettings);

                    if (settings != null)
                    {
                        // ToString uses the current culture, so 12.5 shows as "12,5" under a
                        // comma-decimal culture; SaveSettings_Click parses with that same culture,
                        // so the value round-trips.
                        DuctGapBox.Text = settings.DuctGap.ToString();
                        PipeGapBox.Text = settings.PipeGap.ToString();
                        CableTrayGapBox.Text = settings.CableTrayGap.ToString();
                        MechanicalGapBox.Text = settings.MechanicalEquipmentGap.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void LoadMaxMovementSettings()
        {
            try
            {
                // Unlike the gaps, every path here leaves each box with a value: a missing file, a
                // null result or an exception all fall back to 2000.
                if (File.Exists(settingsPath))
                {
                    string json = File.ReadAllText(settingsPath);
                    var jsonSettings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };
                    var settings = JsonConvert.DeserializeObject<MaintenanceSettings>(json, jsonSettings);

                    if (settings != null)
                    {
                        ApplyMaxMovementValues(settings);
                    }
                    else
                    {
                        ApplyDefaultMaxMovements();
                    }
                }
                else
                {
                    ApplyDefaultMaxMovements();
                }
            }
            catch (Exception ex)
            {
                // Defaults are applied before the message box, so the boxes are already filled
                // while the error is shown.
                ApplyDefaultMaxMovements();
                MessageBox.Show($"Failed to load max movement settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ApplyMaxMovementValues(MaintenanceSettings settings)
        {
            // A file without these keys deserializes them as null, so each box shows 2000 instead
            // of an empty value.
            DuctMaxMovementBox.Text = settings.DuctMaxMovement.GetValueOrDefault(2000).ToString();
            PipeMaxMovementBox.Text = settings.PipeMaxMovement.GetValueOrDefault(2000).ToString();
            CableTrayMaxMovementBox.Text = settings.CableTrayMaxMovement.GetValueOrDefault(2000).ToString();
        }

        private void ApplyDefaultMaxMovements()
        {
            DuctMaxMovementBox.Text = 2000.ToString();
            PipeMaxMovementBox.Text = 2000.ToString();
            CableTrayMaxMovementBox.Text = 2000.ToString();
        }

        private void LoadAngleSettings()
        {
            try
            {
                // As with the gaps, a missing file applies no defaults and the angle boxes keep
                // their XAML text.
                if (File.Exists(angleSettingsPath))
                {
                    string json = File.ReadAllText(angleSettingsPath);
                    var jsonSettings = new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture
                    };
                    var settings = JsonConvert.DeserializeObject<BendAngleSettings>(json, jsonSettings);

                    if (settings != null)
                    {
                        DuctAngleBox.Text = settings.DuctMaxAngle.ToString();
                        PipeAngleBox.Text = settings.PipeMaxAngle.ToString();
                        CableTrayAngleBox.Text = settings.CableTrayMaxAngle.ToString();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to load angle settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveSettings_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Text that fails to parse saves 0 for a gap and 2000 for a maximum movement; for
                // example "abc" in DuctGapBox saves DuctGap 0, and an empty PipeMaxMovementBox
                // saves 2000.
                var settings = new MaintenanceSettings
                {
                    DuctGap = double.TryParse(DuctGapBox.Text, out var dg) ? dg : 0,
                    PipeGap = double.TryParse(PipeGapBox.Text, out var pg) ? pg : 0,
                    CableTrayGap = double.TryParse(CableTrayGapBox.Text, out var ctg) ? ctg : 0,
                    MechanicalEquipmentGap = double.TryParse(MechanicalGapBox.Text, out var meg) ? meg : 0,
                    DuctMaxMovement = double.TryParse(DuctMaxMovementBox.Text, out var dmm) ? dmm : 2000,
                    PipeMaxMovement = double.TryParse(PipeMaxMovementBox.Text, out var pmm) ? pmm : 2000,
                    CableTrayMaxMovement = double.TryParse(CableTrayMaxMovementBox.Text, out var ctmm) ? ctmm : 2000
                };

                string directory = Path.GetDirectoryName(settingsPath);
                // CreateDirectory does nothing when the folder already exists, so the first save
                // also creates it.
                if (directory != null) Directory.CreateDirectory(directory);

                var jsonSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    Culture = System.Globalization.CultureInfo.InvariantCulture
                };

                // WriteAllText replaces the whole file, so every field is rewritten on each save.
                File.WriteAllText(settingsPath, JsonConvert.SerializeObject(settings, jsonSettings));

                // SaveAngleSettings catches its own errors, so a failed angle write shows its own
                // error box, after which the success message still appears and the window closes.
                SaveAngleSettings();

                MessageBox.Show("Settings saved successfully.", "Success", MessageBoxButton.OK, MessageBoxImage.Information);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SaveAngleSettings()
        {
            try
            {
                var settings = new BendAngleSettings
                {
                    DuctMaxAngle = double.TryParse(DuctAngleBox.Text, out var dg) ? dg : 0,
                    PipeMaxAngle = double.TryParse(PipeAngleBox.Text, out var pg) ? pg : 0,
                    CableTrayMaxAngle = double.TryParse(CableTrayAngleBox.Text, out var ctg) ? ctg : 0
                };

                string directory = Path.GetDirectoryName(angleSettingsPath);
                if (directory != null) Directory.CreateDirectory(directory);

                var jsonSettings = new JsonSerializerSettings
                {
                    Formatting = Formatting.Indented,
                    Culture = System.Globalization.CultureInfo.InvariantCulture
                };

                File.WriteAllText(angleSettingsPath, JsonConvert.SerializeObject(settings, jsonSettings));
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to save angle settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    /// <summary>
    /// Shape of maintenance_settings.json, serialized with indentation by SaveSettings_Click.
    /// </summary>
    public class MaintenanceSettings
    {
        public double DuctGap { get; set; }
        public double PipeGap { get; set; }
        public double CableTrayGap { get; set; }
        public double MechanicalEquipmentGap { get; set; }
        /// <summary>
        /// These are nullable so that absent keys read as null and are replaced by 2000 on load,
        /// whereas the gaps above default to 0.
        /// </summary>
        public double? DuctMaxMovement { get; set; }
        public double? PipeMaxMovement { get; set; }
        public double? CableTrayMaxMovement { get; set; }
    }

    /// <summary>
    /// Shape of bend_angle_settings.json; a missing key deserializes as 0.
    /// </summary>
    public class BendAngleSettings
    {
        public double DuctMaxAngle { get; set; }
        public double PipeMaxAngle { get; set; }
        public double CableTrayMaxAngle { get; set; }
    }
}
