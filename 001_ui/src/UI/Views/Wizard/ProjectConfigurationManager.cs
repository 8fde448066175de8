using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Win32;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    /// <summary>
    /// Manages the current project configuration file for the wizard session.
    /// Handles loading, saving, and state management.
    /// </summary>
    public class ProjectConfigurationManager
    {
        /// <summary>
        /// Currently loaded project configuration.
        /// </summary>
        private ProjectConfiguration _currentConfiguration;

        /// <summary>
        /// Path to the currently loaded configuration file.
        /// </summary>
        private string _configurationFilePath;

        /// <summary>
        /// Whether unsaved changes exist.
        /// </summary>
        private bool _hasUnsavedChanges;

        /// <summary>
        /// Gets the currently loaded project configuration.
        /// </summary>
        public ProjectConfiguration CurrentConfiguration
        {
            get => _currentConfiguration;
            private set
            {
                // Other members of this class write the backing field directly and raise
                // ConfigurationChanged themselves. Only an assignment through this setter raises
                // the event automatically.
                _currentConfiguration = value;
                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Gets the path to the current configuration file.
        /// </summary>
        public string ConfigurationFilePath => _configurationFilePath;

        /// <summary>
        /// Gets whether unsaved changes exist.
        /// </summary>
        public bool HasUnsavedChanges => _hasUnsavedChanges;

        /// <summary>
        /// Gets whether a configuration is loaded.
        /// </summary>
        public bool HasConfiguration => _currentConfiguration != null;

        /// <summary>
        /// Number of JSON files merged into the current configuration (0 when none merged).
        /// </summary>
        public int MergedSourceFileCount { get; private set; }

        /// <summary>
        /// Last merge statistics when two or more configuration files were loaded together.
        /// </summary>
        public ProjectConfigurationMergeStats LastMergeStats { get; private set; }

        /// <summary>
        /// True when the last Open attempt was dismissed without loading (user cancelled a dialog).
        /// </summary>
        public bool LastLoadWasCancelled { get; private set; }

        /// <summary>
        /// Whether a configuration is loaded and backed by an existing file on disk.
        /// </summary>
        public bool HasSavedConfigurationFile =>
            _currentConfiguration != null &&
            !string.IsNullOrWhiteSpace(_configurationFilePath) &&
            File.Exists(_configurationFilePath);

        /// <summary>
        /// Lock for reading/writing the shared project configuration JSON.
        /// </summary>
        public static readonly object ProjectConfigurationFileLock = new object();

        /// <summary>
        /// Event raised when the configuration is changed.
        /// </summary>
        public event EventHandler ConfigurationChanged;

        /// <summary>
        /// Event raised when configuration is loaded from file.
        /// </summary>
        public event EventHandler<ConfigurationEventArgs> ConfigurationLoaded;

        /// <summary>
        /// Event raised when configuration is saved to file.
        /// </summary>
        public event EventHandler<ConfigurationEventArgs> ConfigurationSaved;

        /// <summary>
        /// Event raised when an error occurs during configuration operations.
        /// </summary>
        public event EventHandler<ConfigurationErrorEventArgs> ErrorOccurred;

        /// <summary>
        /// Initializes a new instance of the ProjectConfigurationManager class.
        /// </summary>
        public ProjectConfigurationManager()
        {
            _currentConfiguration = null; // Don't create default - require explicit load
            _configurationFilePath = null;
            _hasUnsavedChanges = false;
            ClearMergeMetadata();
        }

        /// <summary>
        /// Opens a file dialog to browse and load a configuration file.
        /// </summary>
        /// <returns>True if a configuration was loaded, false if cancelled or failed.</returns>
        public bool BrowseAndLoad()
        {
            return BrowseAndLoad(null, false);
        }

        /// <summary>
        /// Browse for one or more project configuration JSON files.
        /// </summary>
        /// <param name="suggestedProjectName">Project name from the current Revit document, when available.</param>
        /// <param name="allowMultiple">When true, two or more files are merged into one configuration.</param>
        /// <returns>True if configuration(s) were loaded; false if cancelled or failed.</returns>
        public bool BrowseAndLoad(string suggestedProjectName, bool allowMultiple)
        {
            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = allowMultiple ? "Select Project Configuration File(s)" : "Select Project Configuration File",
                Filter = "JSON Files|*.json|All Files|*.*",
                Multiselect = allowMultiple
            };

            if (openFileDialog.ShowDialog() != true)
            {
                // User cancelled - do not show error, just return false
                return false;
            }

            // A merge happens only when two or more files are selected. A single file, even with
            // allowMultiple, loads directly without the .json extension check.
            if (allowMultiple && openFileDialog.FileNames != null && openFileDialog.FileNames.Length > 1)
            {
                return LoadFromFiles(openFileDialog.FileNames, suggestedProjectName);
            }

            return LoadFromFile(openFileDialog.FileName);
        }

        /// <summary>
        /// Show the Open dialog without validating or loading. Caller may merge multiple paths before saving.
        /// </summary>
        public bool TryBrowseConfigFiles(bool allowMultiple, out List<string> filePaths)
        {
            filePaths = null;

            var openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = allowMultiple ? "Select Project Configuration File(s)" : "Select Project Configuration File",
                Filter = "JSON Files|*.json|All Files|*.*",
                Multiselect = allowMultiple
            };

            if (openFileDialog.ShowDialog() != true)
            {
                return false;
            }

            // Returns false when every selected file lacks the .json extension, even though the
            // dialog was confirmed.
            filePaths = NormalizeJsonPaths(openFileDialog.FileNames);
            return filePaths.Count > 0;
        }

        /// <summary>
        /// Merges already-loaded configuration files (e.g. quick analyze) into one project read and
        /// save-as prompt. Does not read from disk for file paths already parsed in memory.
        /// </summary>
        public bool TryMergeAndSave(
            IReadOnlyList<ProjectConfiguration> configs,
            int clearanceSourceIndex,
            IReadOnlyCollection<int> groupingSourceIndexes,
            string suggestedProjectName)
        {
            LastLoadWasCancelled = false;

            if (configs == null || configs.Count == 0)
            {
                OnError("No configuration files were provided.");
                return false;
            }

            var mergeResult = ProjectConfigurationMerger.Merge(
                configs,
                clearanceSourceIndex,
                groupingSourceIndexes);

            return SaveMergedResult(mergeResult, configs.Count, suggestedProjectName);
        }

        /// <summary>
        /// Load one configuration file directly, or merge several selected files into one project read.
        /// </summary>
        /// <param name="filePaths">One or more selected JSON file paths.</param>
        /// <param name="suggestedProjectName">Optional suggested project title for the save prompt.</param>
        /// <returns>True if completed; false if cancelled or failed (check LastLoadWasCancelled).</returns>
        public bool LoadFromFiles(IReadOnlyList<string> filePaths, string suggestedProjectName = null)
        {
            LastLoadWasCancelled = false;
            var paths = NormalizeJsonPaths(filePaths);

            if (paths.Count == 0)
            {
                OnError("Please select a JSON configuration file.");
                return false;
            }

            // A single usable path is loaded directly, with no merge and no save prompt.
            if (paths.Count == 1)
            {
                return LoadFromFile(paths[0]);
            }

            return TryMergeFilesAndSave(paths, suggestedProjectName);
        }

        /// <summary>
        /// Loads a configuration from a specific file path.
        /// </summary>
        /// <param name="filePath">Path to the configuration file.</param>
        /// <returns>True if loaded successfully.</returns>
        public bool LoadFromFile(string filePath)
        {
            // The lock is static, so it serializes file access across every manager instance, not
            // just this one.
            lock (ProjectConfigurationFileLock)
            {
                return TryLoadFromFileUnsynchronized(filePath);
            }
        }

        /// <summary>
        /// Reloads the currently tracked configuration file from disk (under file lock).
        /// </summary>
        public bool ReloadFromDisk()
        {
            lock (ProjectConfigurationFileLock)
            {
                // Returns false without raising an error when no file is tracked or the file is no
                // longer on disk.
                if (string.IsNullOrEmpty(_configurationFilePath) || !File.Exists(_configurationFilePath))
                {
                    return false;
                }

                return TryLoadFromFileUnsynchronized(_configurationFilePath);
            }
        }

        /// <summary>
        /// Keeps non-blank paths ending in .json, ignoring case, and drops later duplicates that
        /// differ only in case. Example: ["a.json", "A.JSON", "b.txt"] gives ["a.json"]. Null gives
        /// an empty list.
        /// </summary>
        private static List<string> NormalizeJsonPaths(IReadOnlyList<string> filePaths)
        {
            if (filePaths == null)
            {
                return new List<string>();
            }

            return filePaths
                .Where(path => !string.IsNullOrWhiteSpace(path) &&
                               path.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        private bool TryMergeFilesAndSave(IReadOnlyList<string> filePaths, string suggestedProjectName)
        {
            if (!ProjectConfigurationMerger.TryMergeFromFiles(filePaths, out var mergeResult, out var mergeError))
            {
                OnError(mergeError ?? "Failed to merge configuration files.");
                return false;
            }

            return SaveMergedResult(mergeResult, filePaths.Count, suggestedProjectName);
        }

        private bool SaveMergedResult(
            ProjectConfigurationMergeResult mergeResult,
            int sourceFileCount,
            string suggestedProjectName)
        {
            if (mergeResult?.Configuration == null)
            {
                OnError("Failed to merge configuration files.");
                return false;
            }

            // The save location is requested before any state changes. Cancelling therefore leaves
            // the current configuration loaded and sets LastLoadWasCancelled.
            string saveFilePath = PromptForSaveLocation(suggestedProjectName);
            if (string.IsNullOrEmpty(saveFilePath))
            {
                LastLoadWasCancelled = true;
                Run.InputOutput.Log(
                    "SaveMergedResult: user cancelled Save As after merge.");
                return false;
            }

            // If the write below fails, the merged configuration stays loaded with no path and
            // with unsaved changes.
            lock (ProjectConfigurationFileLock)
            {
                _currentConfiguration = mergeResult.Configuration;
                _configurationFilePath = null;
                _hasUnsavedChanges = true;
                MergedSourceFileCount = sourceFileCount;
                LastMergeStats = mergeResult.Stats;
            }

            bool saved = SaveToFile(saveFilePath);
            if (saved)
            {
                // ConfigurationLoaded comes after the ConfigurationSaved raised by SaveToFile, and
                // only on success. ConfigurationChanged is not raised on this path.
                ConfigurationLoaded?.Invoke(this, new ConfigurationEventArgs
                {
                    Configuration = _currentConfiguration,
                    FilePath = saveFilePath
                });
            }

            return saved;
        }

        private void ClearMergeMetadata()
        {
            MergedSourceFileCount = 0;
            LastMergeStats = null;
            LastLoadWasCancelled = false;
        }

        /// <summary>
        /// Callers must hold ProjectConfigurationFileLock. On any failure the previous
        /// configuration, path and flags stay unchanged, and the error goes to ErrorOccurred
        /// instead of being thrown.
        /// </summary>
        private bool TryLoadFromFileUnsynchronized(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    OnError($"Configuration file not found: {filePath}");
                    return false;
                }

                string jsonContent = File.ReadAllText(filePath);
                // A JSON literal null yields a null result rather than an exception; the check
                // below handles it.
                var config = JsonSerializer.Deserialize<ProjectConfiguration>(jsonContent);

                if (config == null)
                {
                    OnError("Failed to parse configuration file. Invalid JSON format.");
                    return false;
                }

                // Missing sections are filled before the configuration is published, so event
                // handlers and later reads see non-null lists. GlobalData is not updated here.
                EnsureDeletedElementsErrorLog(config);
                EnsureClearanceSettings(config);
                EnsureLoggicallyPinnedElements(config);

                _currentConfiguration = config;
                _configurationFilePath = filePath;
                _hasUnsavedChanges = false;
                // A single loaded file counts as one source and clears any stats from an earlier
                // merge.
                MergedSourceFileCount = 1;
                LastMergeStats = null;

                Run.InputOutput.Log($"Loaded project configuration from: {filePath}");
                // Both events are raised while the caller still holds the file lock.
                ConfigurationLoaded?.Invoke(this, new ConfigurationEventArgs
                {
                    Configuration = config,
                    FilePath = filePath
                });
                ConfigurationChanged?.Invoke(this, EventArgs.Empty);

                return true;
            }
            catch (JsonException jsonEx)
            {
                OnError($"Invalid JSON format in configuration file: {jsonEx.Message}", jsonEx);
                return false;
            }
            catch (Exception ex)
            {
                OnError($"Error loading configuration: {ex.Message}", ex);
                return false;
            }
        }

        private static void EnsureDeletedElementsErrorLog(ProjectConfiguration config)
        {
            if (config == null) return;
            if (config.DeletedElementsErrorLog == null)
            {
                config.DeletedElementsErrorLog = new DeletedElementsErrorLogConfiguration();
            }

            if (config.DeletedElementsErrorLog.Rows == null)
            {
                config.DeletedElementsErrorLog.Rows = new List<DeletedElementErrorLogEntry>();
            }
        }

        private static void EnsureLoggicallyPinnedElements(ProjectConfiguration config)
        {
            if (config == null) return;
            if (config.LoggicallyPinnedElements == null)
            {
                config.LoggicallyPinnedElements = new List<long>();
            }
        }

        /// <summary>
        /// Returns true when any default was applied, so callers can tell whether the configuration
        /// needs marking as changed or saving. A null ClearanceSettings is replaced first, so the
        /// lambdas below can dereference it.
        /// </summary>
        private static bool EnsureClearanceSettings(ProjectConfiguration config)
        {
            if (config == null) return false;
            bool appliedDefaults = false;

            if (config.ClearanceSettings == null)
            {
                config.ClearanceSettings = ClearanceSettingsConfiguration.CreateDefault();
                appliedDefaults = true;
            }

            // The |= operator always evaluates its right side. Each dictionary is therefore
            // checked even after an earlier one reported a change, which a short-circuit || would
            // not do.
            appliedDefaults |= EnsureClearanceDictionary(
                config.ClearanceSettings.MaintenanceGapeSetting,
                () => config.ClearanceSettings.MaintenanceGapeSetting = ClearanceSettingsConfiguration.CreateDefaultMaintenanceGapSettings(),
                ClearanceSettingsConfiguration.CreateDefaultMaintenanceGapSettings());

            appliedDefaults |= EnsureClearanceDictionary(
                config.ClearanceSettings.BendAngleSetting,
                () => config.ClearanceSettings.BendAngleSetting = ClearanceSettingsConfiguration.CreateDefaultBendAngleSettings(),
                ClearanceSettingsConfiguration.CreateDefaultBendAngleSettings());

            appliedDefaults |= EnsureClearanceDictionary(
                config.ClearanceSettings.MaxMovement,
                () => config.ClearanceSettings.MaxMovement = ClearanceSettingsConfiguration.CreateDefaultMaxMovementSettings(),
                ClearanceSettingsConfiguration.CreateDefaultMaxMovementSettings());

            return appliedDefaults;
        }

        /// <summary>
        /// Returns true when anything was added. A null dictionary is replaced with a full default
        /// set through initializeAction. Otherwise each canonical key from defaults is checked. A
        /// missing value is filled from the default, and a value stored only under an alias is
        /// copied to the canonical key. Example: {"Ducts": 0.5} gains "Duct": 0.5 and keeps
        /// "Ducts"; an empty dictionary gains every default.
        /// </summary>
        private static bool EnsureClearanceDictionary(
            Dictionary<string, double> dictionary,
            Action initializeAction,
            Dictionary<string, double> defaults)
        {
            if (dictionary == null)
            {
                initializeAction?.Invoke();
                return true;
            }

            bool appliedDefaults = false;
            foreach (KeyValuePair<string, double> defaultEntry in defaults)
            {
                // Aliases are tried canonical name first, so when both spellings exist the
                // canonical value wins.
                if (!TryGetValueFromKnownKeys(dictionary, defaultEntry.Key, out double currentValue))
                {
                    dictionary[defaultEntry.Key] = defaultEntry.Value;
                    appliedDefaults = true;
                    continue;
                }

                // Keep canonical keys populated for downstream workflow code paths.
                if (!dictionary.ContainsKey(defaultEntry.Key))
                {
                    dictionary[defaultEntry.Key] = currentValue;
                    appliedDefaults = true;
                }
            }

            return appliedDefaults;
        }

        /// <summary>
        /// Lookups use the dictionary's own key comparer. Only the choice of alias list below
        /// ignores case.
        /// </summary>
        private static bool TryGetValueFromKnownKeys(
            Dictionary<string, double> dictionary,
            string canonicalKey,
            out double value)
        {
            value = 0;
            foreach (string knownKey in GetKnownAliases(canonicalKey))
            {
                if (dictionary.TryGetValue(knownKey, out value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps a canonical key to the spellings accepted when reading; any other key maps only to
        /// itself. The canonical name is matched ignoring case, but the returned spellings are
        /// looked up as written.
        /// </summary>
        private static IEnumerable<string> GetKnownAliases(string canonicalKey)
        {
            if (string.Equals(canonicalKey, "Duct", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "Duct", "Ducts" };
            }

            if (string.Equals(canonicalKey, "Pipes", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "Pipes", "Pipe" };
            }

            if (string.Equals(canonicalKey, "Cable Tray", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "Cable Tray", "Cable Trays", "CableTray" };
            }

            if (string.Equals(canonicalKey, "Mechanical Equipment", StringComparison.OrdinalIgnoreCase))
            {
                return new[] { "Mechanical Equipment", "Mechanical Equipments", "MechanicalEquipment" };
            }

            return new[] { canonicalKey };
        }

        /// <summary>
        /// Ensures clearance settings are populated with defaults when missing from the current configuration.
        /// </summary>
        public bool EnsureClearanceSettingsAndSyncGlobalData(bool saveIfDefaultsAdded)
        {
            // Returns true whenever a configuration is loaded, whether or not defaults were added.
            // GlobalData is refreshed in both cases.
            lock (ProjectConfigurationFileLock)
            {
                if (_currentConfiguration == null)
                {
                    return false;
                }

                bool appliedDefaults = EnsureClearanceSettings(_currentConfiguration);
                ApplyClearanceSettingsToGlobalData(_currentConfiguration);

                if (appliedDefaults)
                {
                    _hasUnsavedChanges = true;
                    // The save result is ignored. A failure shows only through ErrorOccurred and
                    // leaves the unsaved flag set.
                    if (saveIfDefaultsAdded && !string.IsNullOrEmpty(_configurationFilePath))
                    {
                        TrySaveToFileUnsynchronized(_configurationFilePath);
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Updates the clearance settings in the current project configuration.
        /// </summary>
        /// <param name="ductGap">Duct maintenance gap in feet.</param>
        /// <param name="pipesGap">Pipes maintenance gap in feet.</param>
        /// <param name="cableTrayGap">Cable tray maintenance gap in feet.</param>
        /// <param name="ductBendAngle">Duct bend angle maximum in degrees.</param>
        /// <param name="pipesBendAngle">Pipes bend angle maximum in degrees.</param>
        /// <param name="cableTrayBendAngle">Cable tray bend angle maximum in degrees.</param>
        /// <param name="ductMaxMovement">Duct maximum movement allowed in feet.</param>
        /// <param name="pipesMaxMovement">Pipes maximum movement allowed in feet.</param>
        /// <param name="cableTrayMaxMovement">Cable tray maximum movement allowed in feet.</param>
        /// <param name="moveAirTerminalsWithDucts">Whether associated air terminals should move with ducts.</param>
        /// <param name="mechanicalEquipmentGap">Mechanical equipment maintenance gap in feet, if provided.</param>
        /// <param name="mechanicalEquipmentMaxMovement">Mechanical equipment maximum movement in feet, if provided.</param>
        /// <returns>True if saved successfully (or no file path yet).</returns>
        public bool UpdateClearanceSettings(
            double ductGap,
            double pipesGap,
            double cableTrayGap,
            double ductBendAngle,
            double pipesBendAngle,
            double cableTrayBendAngle,
            double ductMaxMovement,
            double pipesMaxMovement,
            double cableTrayMaxMovement,
            bool moveAirTerminalsWithDucts,
            double? mechanicalEquipmentGap = null,
            double? mechanicalEquipmentMaxMovement = null)
        {
            lock (ProjectConfigurationFileLock)
            {
                // With nothing loaded, a default configuration without a path is created. The
                // update then stays in memory and the method returns true.
                if (_currentConfiguration == null)
                {
                    _currentConfiguration = ProjectConfiguration.CreateDefault();
                    _configurationFilePath = null;
                    _hasUnsavedChanges = true;
                }

                EnsureClearanceSettings(_currentConfiguration);

                _currentConfiguration.ClearanceSettings.MaintenanceGapeSetting["Duct"] = ductGap;
                _currentConfiguration.ClearanceSettings.MaintenanceGapeSetting["Pipes"] = pipesGap;
                _currentConfiguration.ClearanceSettings.MaintenanceGapeSetting["Cable Tray"] = cableTrayGap;
                // A null mechanical equipment value leaves any stored value as it is.
                if (mechanicalEquipmentGap.HasValue)
                {
                    _currentConfiguration.ClearanceSettings.MaintenanceGapeSetting["Mechanical Equipment"] =
                        mechanicalEquipmentGap.Value;
                }

                _currentConfiguration.ClearanceSettings.BendAngleSetting["Duct"] = ductBendAngle;
                _currentConfiguration.ClearanceSettings.BendAngleSetting["Pipes"] = pipesBendAngle;
                _currentConfiguration.ClearanceSettings.BendAngleSetting["Cable Tray"] = cableTrayBendAngle;

                _currentConfiguration.ClearanceSettings.MaxMovement["Duct"] = ductMaxMovement;
                _currentConfiguration.ClearanceSettings.MaxMovement["Pipes"] = pipesMaxMovement;
                _currentConfiguration.ClearanceSettings.MaxMovement["Cable Tray"] = cableTrayMaxMovement;
                if (mechanicalEquipmentMaxMovement.HasValue)
                {
                    _currentConfiguration.ClearanceSettings.MaxMovement["Mechanical Equipment"] =
                        mechanicalEquipmentMaxMovement.Value;
                }

                _currentConfiguration.ClearanceSettings.MoveAirTerminalsWithDucts = moveAirTerminalsWithDucts;

                // GlobalData is refreshed before the optional save, so runtime values change even
                // if writing the file fails.
                ApplyClearanceSettingsToGlobalData(_currentConfiguration);

                _hasUnsavedChanges = true;

                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    return TrySaveToFileUnsynchronized(_configurationFilePath);
                }

                return true;
            }
        }

        /// <summary>
        /// Applies clearance settings from the active project configuration to runtime GlobalData.
        /// </summary>
        public static void ApplyClearanceSettingsToGlobalData(ProjectConfiguration config)
        {
            // Does nothing when the section is missing and creates no defaults in that case.
            if (config == null || config.ClearanceSettings == null)
            {
                return;
            }

            EnsureClearanceSettings(config);

            if (Run.GlobalData.MaintenanceGaps == null)
            {
                Run.GlobalData.MaintenanceGaps = new Dictionary<string, double>();
            }

            if (Run.GlobalData.BendAngleMaximums == null)
            {
                Run.GlobalData.BendAngleMaximums = new Dictionary<string, double>();
            }

            if (Run.GlobalData.MaxMovementAllowed == null)
            {
                Run.GlobalData.MaxMovementAllowed = new Dictionary<string, double>();
            }

            // These indexers throw KeyNotFoundException unless EnsureClearanceSettings above put
            // each canonical key in place. Every key read here must therefore be among the
            // defaults.
            double ductGap = config.ClearanceSettings.MaintenanceGapeSetting["Duct"];
            double pipesGap = config.ClearanceSettings.MaintenanceGapeSetting["Pipes"];
            double cableTrayGap = config.ClearanceSettings.MaintenanceGapeSetting["Cable Tray"];
            double mechanicalEquipmentGap = config.ClearanceSettings.MaintenanceGapeSetting["Mechanical Equipment"];

            // Configuration keys are singular while GlobalData uses plural names. "Duct" maps to
            // "Ducts", "Cable Tray" to "Cable Trays" and "Mechanical Equipment" to "Mechanical
            // Equipments".
            Run.GlobalData.MaintenanceGaps["Ducts"] = ductGap;
            Run.GlobalData.MaintenanceGaps["Pipes"] = pipesGap;
            Run.GlobalData.MaintenanceGaps["Cable Trays"] = cableTrayGap;
            Run.GlobalData.MaintenanceGaps["Mechanical Equipments"] = mechanicalEquipmentGap;

            // Mechanical equipment gets a maintenance gap in GlobalData, but no bend angle or
            // maximum movement is copied for it.
            Run.GlobalData.BendAngleMaximums["Ducts"] = config.ClearanceSettings.BendAngleSetting["Duct"];
            Run.GlobalData.BendAngleMaximums["Pipes"] = config.ClearanceSettings.BendAngleSetting["Pipes"];
            Run.GlobalData.BendAngleMaximums["Cable Trays"] = config.ClearanceSettings.BendAngleSetting["Cable Tray"];

            Run.GlobalData.MaxMovementAllowed["Ducts"] = config.ClearanceSettings.MaxMovement["Duct"];
            Run.GlobalData.MaxMovementAllowed["Pipes"] = config.ClearanceSettings.MaxMovement["Pipes"];
            Run.GlobalData.MaxMovementAllowed["Cable Trays"] = config.ClearanceSettings.MaxMovement["Cable Tray"];

            Run.GlobalData.MoveAirTerminalsWithDucts = config.ClearanceSettings.MoveAirTerminalsWithDucts;
        }

        /// <summary>
        /// Opens a save file dialog to select where to save a new configuration file.
        /// </summary>
        /// <returns>The selected file path, or null if cancelled.</returns>
        public string PromptForSaveLocation(string suggestedProjectName = null)
        {
            // The suffix _project_config.json is always appended, so with no name the suggestion
            // is Hubaroc_project_config.json.
            var saveFileDialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Save Project Configuration File",
                Filter = "JSON Files|*.json",
                DefaultExt = ".json",
                FileName = SanitizeSuggestedProjectName(suggestedProjectName) + "_project_config.json"
            };

            if (saveFileDialog.ShowDialog() == true)
            {
                return saveFileDialog.FileName;
            }

            return null;
        }

        /// <summary>
        /// Removes every character that Path.GetInvalidFileNameChars reports and trims the rest.
        /// Example on Windows: "A/B:C " gives "ABC". A blank or fully stripped name falls back to
        /// "Hubaroc".
        /// </summary>
        private static string SanitizeSuggestedProjectName(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
            {
                return "Hubaroc";
            }

            string sanitized = projectName;
            char[] invalidChars = Path.GetInvalidFileNameChars();
            foreach (char c in invalidChars)
            {
                sanitized = sanitized.Replace(c.ToString(), "");
            }

            sanitized = sanitized.Trim();
            return string.IsNullOrWhiteSpace(sanitized) ? "Hubaroc" : sanitized;
        }

        /// <summary>
        /// Saves the current configuration to the current file path.
        /// </summary>
        /// <returns>True if saved successfully, false otherwise.</returns>
        public bool Save()
        {
            // With no path this falls back to a Save As prompt, so it can open a dialog.
            if (string.IsNullOrEmpty(_configurationFilePath))
            {
                return SaveAs();
            }

            return SaveToFile(_configurationFilePath);
        }

        /// <summary>
        /// Saves the current configuration to a new file location.
        /// </summary>
        /// <returns>True if saved successfully, false otherwise.</returns>
        public bool SaveAs(string suggestedProjectName = null)
        {
            string filePath = PromptForSaveLocation(suggestedProjectName);
            if (string.IsNullOrEmpty(filePath))
            {
                return false;
            }

            return SaveToFile(filePath);
        }

        /// <summary>
        /// Saves the configuration to a specific file path.
        /// </summary>
        /// <param name="filePath">Path to save the configuration file.</param>
        /// <returns>True if saved successfully.</returns>
        public bool SaveToFile(string filePath)
        {
            lock (ProjectConfigurationFileLock)
            {
                return TrySaveToFileUnsynchronized(filePath);
            }
        }

        /// <summary>
        /// Callers must hold ProjectConfigurationFileLock.
        /// </summary>
        private bool TrySaveToFileUnsynchronized(string filePath)
        {
            try
            {
                if (_currentConfiguration == null)
                {
                    OnError("No configuration to save.");
                    return false;
                }

                // Sections are filled before serializing, so the file never holds null for them.
                EnsureDeletedElementsErrorLog(_currentConfiguration);
                EnsureClearanceSettings(_currentConfiguration);
                EnsureLoggicallyPinnedElements(_currentConfiguration);

                // LastModified is stamped before serializing so the file carries it. It stays
                // changed in memory even if the write fails.
                _currentConfiguration.LastModified = DateTime.Now;

                var options = new JsonSerializerOptions
                {
                    WriteIndented = true
                };

                string jsonContent = JsonSerializer.Serialize(_currentConfiguration, options);

                // Ensure directory exists
                string directory = Path.GetDirectoryName(filePath);
                // A bare file name has an empty directory part and is written relative to the
                // current directory.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(filePath, jsonContent);

                // The path and flag change only after a successful write, so a failed save keeps
                // the old path and the unsaved state.
                _configurationFilePath = filePath;
                _hasUnsavedChanges = false;

                Run.InputOutput.Log($"Saved project configuration to: {filePath}");

                var savedGroups = _currentConfiguration.Grouping?.Groups ?? new List<ElementGroup>();
                Run.InputOutput.Log($"[Config Save] Grouping section saved with {savedGroups.Count} group(s).");
                // Each save writes every group's full member list to the log.
                for (int g = 0; g < savedGroups.Count; g++)
                {
                    var savedGroup = savedGroups[g];
                    var ids = savedGroup?.ElementUniqueIds ?? new List<string>();
                    Run.InputOutput.Log(
                        $"[Config Save] Group {g + 1}: '{savedGroup?.GroupName ?? "Unnamed"}' with {ids.Count} element(s)");
                    Run.InputOutput.Log(
                        $"[Config Save] Group {g + 1} members: {string.Join(", ", ids)}");
                }

                // Raised while the file lock is held.
                ConfigurationSaved?.Invoke(this, new ConfigurationEventArgs
                {
                    Configuration = _currentConfiguration,
                    FilePath = filePath
                });

                return true;
            }
            catch (Exception ex)
            {
                OnError($"Error saving configuration: {ex.Message}", ex);
                return false;
            }
        }

        /// <summary>
        /// Creates a new empty configuration (clears current state).
        /// </summary>
        public void CreateNewConfiguration()
        {
            // Does not take the file lock. Merge metadata is reset and ConfigurationChanged is
            // raised here even when a later Save As is cancelled.
            _currentConfiguration = ProjectConfiguration.CreateDefault();
            _configurationFilePath = null;
            _hasUnsavedChanges = true;
            ClearMergeMetadata();
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the current configuration information.
        /// </summary>
        public void ClearConfiguration()
        {
            // Merge metadata is left as it was. The event is raised after the lock is released.
            lock (ProjectConfigurationFileLock)
            {
                _currentConfiguration = null;
                _configurationFilePath = null;
                _hasUnsavedChanges = false;
            }

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Creates a new configuration and prompts user to save it.
        /// </summary>
        /// <returns>True if user saved the new configuration.</returns>
        public bool CreateAndSaveNewConfiguration(string suggestedProjectName = null)
        {
            var oldConfig = _currentConfiguration;
            var oldPath = _configurationFilePath;
            var oldModified = _hasUnsavedChanges;

            CreateNewConfiguration();

            // SaveAs returns false both on cancel and on a failed write, and either way the
            // previous configuration, path and flag are restored. Merge metadata cleared by
            // CreateNewConfiguration stays cleared, and no ConfigurationChanged is raised for the
            // restore.
            if (SaveAs(suggestedProjectName))
            {
                return true;
            }

            // User cancelled - restore old state
            _currentConfiguration = oldConfig;
            _configurationFilePath = oldPath;
            _hasUnsavedChanges = oldModified;
            return false;
        }

        /// <summary>
        /// Creates a new project configuration from scratch and saves it to a specified file path.
        /// </summary>
        /// <param name="filePath">Full path where the configuration file should be saved.</param>
        /// <returns>True if the file was created and written successfully.</returns>
        public bool CreateNewConfiguration(string filePath)
        {
            // The new default configuration replaces the current one even if writing to filePath
            // fails.
            CreateNewConfiguration();
            return SaveToFile(filePath);
        }

        /// <summary>
        /// Updates the current configuration and marks it as having unsaved changes.
        /// </summary>
        /// <param name="updateAction">Action to update the configuration.</param>
        public void UpdateConfiguration(Action<ProjectConfiguration> updateAction)
        {
            if (_currentConfiguration == null)
            {
                CreateNewConfiguration();
            }

            // A null action still marks the configuration changed and raises the event.
            updateAction?.Invoke(_currentConfiguration);
            _hasUnsavedChanges = true;
            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Marks the current configuration as modified (for auto-save scenarios).
        /// </summary>
        public void MarkAsModified()
        {
            // Raises no event.
            _hasUnsavedChanges = true;
        }

        /// <summary>
        /// Validates if a file is a valid configuration file.
        /// </summary>
        /// <param name="filePath">Path to check.</param>
        /// <returns>Tuple with validation result and error message if invalid.</returns>
        public (bool IsValid, string ErrorMessage) ValidateFile(string filePath)
        {
            // Reads and parses without the file lock and changes no state. Checks run in order
            // (blank path, existence, extension, parse), and the first failing check decides the
            // message.
            if (string.IsNullOrWhiteSpace(filePath))
            {
                return (false, "File path is empty.");
            }

            if (!File.Exists(filePath))
            {
                return (false, "File does not exist.");
            }

            if (!filePath.EndsWith(".json", StringComparison.OrdinalIgnoreCase))
            {
                return (false, "File must be a JSON file (.json).");
            }

            try
            {
                string jsonContent = File.ReadAllText(filePath);
                var config = JsonSerializer.Deserialize<ProjectConfiguration>(jsonContent);

                if (config == null)
                {
                    return (false, "Invalid configuration format.");
                }

                return (true, null);
            }
            catch (JsonException ex)
            {
                return (false, $"Invalid JSON: {ex.Message}");
            }
            catch (Exception ex)
            {
                return (false, $"Error reading file: {ex.Message}");
            }
        }

        /// <summary>
        /// Raises the ErrorOccurred event.
        /// </summary>
        private void OnError(string message, Exception ex = null)
        {
            // The message is logged before handlers run, so it is recorded even if a handler
            // throws.
            Run.InputOutput.Log($"ProjectConfigurationManager Error: {message}");
            ErrorOccurred?.Invoke(this, new ConfigurationErrorEventArgs
            {
                Message = message,
                Exception = ex
            });
        }

        /// <summary>
        /// Captures remaining FailureTracking error rows for a project file.
        /// Entries whose key appears in <paramref name="reconciledKeys"/> are stored as resolved.
        /// </summary>
        public static List<DeletedElementErrorLogEntry> CaptureDeletedElementErrorLogFromFailureTracking(
            string projectTitle,
            IReadOnlyCollection<string> reconciledKeys)
        {
            // Reconciled keys are compared ignoring case. A null collection leaves every row
            // unresolved.
            var resolved = reconciledKeys != null
                ? new HashSet<string>(reconciledKeys, StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            var rows = new List<DeletedElementErrorLogEntry>();
            // Keys are copied first, so the loop walks a snapshot of them.
            var keys = Run.FailureTrackingPreprocessor.DeletedElementsDetails.Keys.ToList();
            foreach (var key in keys)
            {
                // Only rows mapped to this project title are kept. This comparison is ordinal and
                // case-sensitive, unlike the reconciled-key test.
                if (!Run.FailureTrackingPreprocessor.ElementToFileMap.TryGetValue(key, out var file) ||
                    !string.Equals(file, projectTitle, StringComparison.Ordinal))
                {
                    continue;
                }

                bool isResolved = resolved.Contains(key);
                string connectedRaw = Run.FailureTrackingPreprocessor.DeletedElementsDetails[key];
                // A resolved row takes its connected elements from the autoConnected snapshot when
                // one exists. Otherwise the row uses DeletedElementsDetails.
                if (isResolved &&
                    Run.FailureTrackingPreprocessor.autoConnected.TryGetValue(key, out var autoSnapshot))
                {
                    connectedRaw = autoSnapshot;
                }

                // Example: "a; b;;c " becomes [a, b, c]; empty parts are removed and each part is
                // trimmed.
                var connected = connectedRaw
                    .Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(s => s.Trim())
                    .Where(s => s.Length > 0)
                    .ToList();

                // A missing category becomes an empty string, and a missing conversion leaves
                // ElementId at its default.
                Run.FailureTrackingPreprocessor.Category.TryGetValue(key, out var cat);
                Run.FailureTrackingPreprocessor.Conversion.TryGetValue(key, out var eid);

                rows.Add(new DeletedElementErrorLogEntry
                {
                    DeletedElement = key,
                    ConnectedElements = connected,
                    Category = cat ?? "",
                    ElementId = eid,
                    IsResolved = isResolved
                });
            }

            return rows;
        }

        /// <summary>
        /// Two rows refer to the same deleted element when their trimmed keys match ignoring case,
        /// or when both carry the same non-zero ElementId. Zero means unknown, so two rows with
        /// ElementId 0 and blank keys never match. A null row matches nothing.
        /// </summary>
        internal static bool DeletedElementErrorRowsIntersect(DeletedElementErrorLogEntry existingRow, DeletedElementErrorLogEntry incomingRow)
        {
            if (existingRow == null || incomingRow == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(existingRow.DeletedElement) &&
                !string.IsNullOrWhiteSpace(incomingRow.DeletedElement) &&
                string.Equals(
                    existingRow.DeletedElement.Trim(),
                    incomingRow.DeletedElement.Trim(),
                    StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (existingRow.ElementId != 0 &&
                incomingRow.ElementId != 0 &&
                existingRow.ElementId == incomingRow.ElementId)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns copies of all persisted deleted-element error log rows.
        /// </summary>
        public List<DeletedElementErrorLogEntry> GetDeletedElementErrorLogRows()
        {
            lock (ProjectConfigurationFileLock)
            {
                if (_currentConfiguration == null)
                {
                    return new List<DeletedElementErrorLogEntry>();
                }

                EnsureDeletedElementsErrorLog(_currentConfiguration);
                // Returns copies, so callers may edit the rows without touching the stored log.
                return _currentConfiguration.DeletedElementsErrorLog.Rows
                    .Select(r => new DeletedElementErrorLogEntry
                    {
                        DeletedElement = r.DeletedElement,
                        ConnectedElements = r.ConnectedElements != null ? new List<string>(r.ConnectedElements) : new List<string>(),
                        Category = r.Category,
                        ElementId = r.ElementId,
                        IsResolved = r.IsResolved
                    })
                    .ToList();
            }
        }

        /// <summary>
        /// Replaces the deleted-element error log section and persists when valid (caller holds no lock required).
        /// </summary>
        public void ReplaceDeletedElementErrorLogRows(IReadOnlyList<DeletedElementErrorLogEntry> rows)
        {
            // With no configuration loaded, a default one without a file path is created, so
            // nothing is written until a path is set. A null rows argument empties the log.
            lock (ProjectConfigurationFileLock)
            {
                if (_currentConfiguration == null)
                {
                    _currentConfiguration = ProjectConfiguration.CreateDefault();
                    _configurationFilePath = null;
                    _hasUnsavedChanges = true;
                }

                EnsureDeletedElementsErrorLog(_currentConfiguration);
                _currentConfiguration.DeletedElementsErrorLog.Rows = (rows ?? Array.Empty<DeletedElementErrorLogEntry>())
                    .Select(r => new DeletedElementErrorLogEntry
                    {
                        DeletedElement = r.DeletedElement,
                        ConnectedElements = r.ConnectedElements != null ? new List<string>(r.ConnectedElements) : new List<string>(),
                        Category = r.Category,
                        ElementId = r.ElementId,
                        IsResolved = r.IsResolved
                    })
                    .ToList();
                _currentConfiguration.DeletedElementsErrorLog.LastModified = DateTime.Now;
                _hasUnsavedChanges = true;

                // A failed auto-save is reported through ErrorOccurred, and the in-memory
                // replacement stands either way.
                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    TrySaveToFileUnsynchronized(_configurationFilePath);
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }

            PublishErrorLogStore();
        }

        /// <summary>
        /// Adds new deleted-element error rows, removing any existing rows that share the same
        /// key or ElementId—so repeated analyses update status instead of duplicating.
        /// </summary>
        public void MergeAppendDeletedElementErrorLog(IReadOnlyList<DeletedElementErrorLogEntry> newRows)
        {
            // A null or empty batch leaves the log, the file and the event untouched.
            if (newRows == null || newRows.Count == 0)
            {
                return;
            }

            lock (ProjectConfigurationFileLock)
            {
                if (_currentConfiguration == null)
                {
                    _currentConfiguration = ProjectConfiguration.CreateDefault();
                    _configurationFilePath = null;
                    _hasUnsavedChanges = true;
                }

                EnsureDeletedElementsErrorLog(_currentConfiguration);
                List<DeletedElementErrorLogEntry> existing = _currentConfiguration.DeletedElementsErrorLog.Rows;

                // Rows are copied together with their connected-element lists, so later changes to
                // the caller's objects do not reach the stored log.
                var incoming = newRows
                    .Select(r => new DeletedElementErrorLogEntry
                    {
                        DeletedElement = r.DeletedElement,
                        ConnectedElements = r.ConnectedElements != null
                            ? new List<string>(r.ConnectedElements)
                            : new List<string>(),
                        Category = r.Category,
                        ElementId = r.ElementId,
                        IsResolved = r.IsResolved
                    })
                    .ToList();

                // Every stored row that intersects any incoming row is dropped, then all incoming
                // rows are added at the end. Example: stored [k1 id 5, k2 id 6] and incoming [k3
                // id 6] give [k1, k3]. Incoming rows are not checked against each other, so
                // duplicates within one batch are all kept.
                var merged = existing
                    .Where(e => !incoming.Any(n => DeletedElementErrorRowsIntersect(e, n)))
                    .ToList();
                merged.AddRange(incoming);

                _currentConfiguration.DeletedElementsErrorLog.Rows = merged;
                _currentConfiguration.DeletedElementsErrorLog.LastModified = DateTime.Now;
                _hasUnsavedChanges = true;
                Run.InputOutput.Log(
                    $"MergeAppendDeletedElementErrorLog: incoming={incoming.Count}, total rows after merge={merged.Count}");

                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    TrySaveToFileUnsynchronized(_configurationFilePath);
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }

            // The store refresh runs after the lock is released. Any exception it throws is logged
            // and swallowed.
            PublishErrorLogStore();
        }

        private static void PublishErrorLogStore()
        {
            try
            {
                RevitPlugin.UI.Views.Samroc.helpers.ErrorLogStore.RefreshAndPublish(Run.GlobalData.HostDoc);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log("PublishErrorLogStore: " + ex.Message);
            }
        }

        #region MHAT Methods

        /// <summary>
        /// Gets the MHAT configuration, creating it if it doesn't exist.
        /// </summary>
        public MHATConfiguration GetMHATConfiguration()
        {
            // Creates an empty MHAT section on first read without marking unsaved changes or
            // raising ConfigurationChanged. Returns null only when no configuration is loaded.
            if (_currentConfiguration == null)
                return null;

            if (_currentConfiguration.MHAT == null)
            {
                _currentConfiguration.MHAT = new MHATConfiguration();
            }

            return _currentConfiguration.MHAT;
        }

        /// <summary>
        /// Gets all MHAT errors from the current configuration.
        /// </summary>
        public List<MHATErrorEntry> GetMHATErrors()
        {
            var mhat = GetMHATConfiguration();
            return mhat?.CurrentRun?.Errors ?? new List<MHATErrorEntry>();
        }

        /// <summary>
        /// Checks if MHAT data exists for the current project.
        /// </summary>
        public bool HasMHATData()
        {
            var mhat = GetMHATConfiguration();
            // A null error list makes the lifted comparison false.
            return mhat != null && mhat.HasBeenRun && mhat.CurrentRun?.Errors?.Count > 0;
        }

        /// <summary>
        /// Gets MHAT summary statistics.
        /// </summary>
        /// <returns>Tuple with (TotalErrors, Resolved, Unresolved, LastRunDate).</returns>
        public (int Total, int Resolved, int Unresolved, DateTime? LastRunDate) GetMHATSummary()
        {
            // When the current run has errors, the Resolved figure counts only accepted entries.
            // The stored ResolvedDisconnections also counts IsResolved entries, so the two sources
            // can differ for the same data.
            var mhat = GetMHATConfiguration();
            if (mhat == null || !mhat.HasBeenRun)
                return (0, 0, 0, null);

            var currentErrors = mhat.CurrentRun?.Errors;
            if (currentErrors != null && currentErrors.Count > 0)
            {
                var total = currentErrors.Count;
                var accepted = currentErrors.Count(e => e.AcceptConnectivity);
                var remainingToReroute = Math.Max(0, total - accepted);

                return (total, accepted, remainingToReroute, mhat.LastRunDate);
            }

            // Without current errors the stored totals are used, with accepted clamped between
            // zero and the total. Example: total 10 and resolved 12 give (10, 10, 0).
            var configuredTotal = mhat.TotalDisconnections;
            var configuredAccepted = Math.Min(Math.Max(0, mhat.ResolvedDisconnections), configuredTotal);
            var configuredRemainingToReroute = Math.Max(0, configuredTotal - configuredAccepted);

            return (configuredTotal, configuredAccepted, configuredRemainingToReroute, mhat.LastRunDate);
        }

        /// <summary>
        /// Saves MHAT analysis results to the current configuration.
        /// Merges with existing errors to preserve previously accepted connections.
        /// </summary>
        /// <param name="proximityRangeMm">Proximity threshold used for analysis</param>
        public void SaveMHATResults(List<MHATErrorEntry> errors, double proximityRangeMm, bool isFreshAnalysis = true)
        {
            // Creating a configuration here raises ConfigurationChanged and marks it unsaved
            // before any MHAT data is added.
            if (_currentConfiguration == null)
            {
                CreateNewConfiguration();
            }

            if (_currentConfiguration.MHAT == null)
            {
                _currentConfiguration.MHAT = new MHATConfiguration();
            }

            var mhat = _currentConfiguration.MHAT;

            // Merge errors - different logic for fresh vs window data
            List<MHATErrorEntry> mergedErrors;
            // The merge must run before CurrentRun is replaced below, because both merge helpers
            // read the stored errors from the current run through GetMHATErrors.
            if (isFreshAnalysis)
            {
                // After "Calculate Disconnections" - this is a fresh run
                // Merge: carry AcceptConnectivity flags from existing, append config-only pairs after the fresh ones
                mergedErrors = MergeMHATResultsWithConfig(errors);
            }
            else
            {
                // After closing the MHAT window - union window + config without clearing config-only pairs
                mergedErrors = MergeWindowErrorsWithConfig(errors);
            }

            // Archive the current run to history before replacing
            if (mhat.CurrentRun != null && mhat.CurrentRun.Errors.Count > 0)
            {
                // A run is archived only when it holds at least one error. History keeps the five
                // most recent runs and removes from the front, so a sixth archive drops entry 0.
                mhat.RunHistory ??= new List<MHATRunData>();
                mhat.RunHistory.Add(mhat.CurrentRun);
                while (mhat.RunHistory.Count > 5) mhat.RunHistory.RemoveAt(0);
            }

            // Create new run data with merged errors
            var runData = new MHATRunData
            {
                RunDate = DateTime.Now,
                ProximityRangeMm = proximityRangeMm,
                TotalErrorsFound = mergedErrors.Count,
                ResolvedCount = mergedErrors.Count(e => e.IsResolved || e.AcceptConnectivity),
                Errors = mergedErrors
            };

            // TotalDisconnections and ResolvedDisconnections mirror the new run, so GetMHATSummary
            // can fall back to them when no run errors exist. Resolved here counts entries that
            // are either resolved or accepted.
            mhat.CurrentRun = runData;
            mhat.LastRunDate = runData.RunDate;
            mhat.TotalDisconnections = runData.TotalErrorsFound;
            mhat.ResolvedDisconnections = runData.ResolvedCount;

            _hasUnsavedChanges = true;

            Run.InputOutput.Log($"SaveMHATResults: Saved {mergedErrors.Count} errors to project config (fresh={errors?.Count ?? 0}, merged={mergedErrors.Count})");

            // Auto-save if enabled
            if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
            {
                // This Save call reaches SaveToFile directly, because the path was checked above.
                Save();
            }

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Updates a specific MHAT error entry (e.g., when user marks as resolved).
        /// </summary>
        /// <param name="elementId">Element ID (or min ID if multiple connections)</param>
        /// <param name="connectedElements">Connected element IDs to match</param>
        /// <param name="isResolved">New resolved status</param>
        /// <param name="acceptConnectivity">New accept connectivity status</param>
        public void UpdateMHATError(int elementId, List<string> connectedElements, bool isResolved, bool acceptConnectivity)
        {
            var mhat = GetMHATConfiguration();
            if (mhat?.CurrentRun?.Errors == null)
                return;

            // Matches on ElementId plus connected ids in the same order; the same ids in a
            // different order do not match. Only the first match is updated.
            var error = mhat.CurrentRun.Errors.FirstOrDefault(e =>
                e.ElementId == elementId &&
                e.ConnectedElements != null &&
                e.ConnectedElements.SequenceEqual(connectedElements));

            // When no entry matches, nothing changes and nothing is saved.
            if (error != null)
            {
                // Both counters are then recomputed over the whole list, so updating one entry
                // repeatedly cannot push them out of step.
                error.IsResolved = isResolved;
                error.AcceptConnectivity = acceptConnectivity;

                // Recalculate resolved count
                mhat.ResolvedDisconnections = mhat.CurrentRun.Errors.Count(e => e.IsResolved || e.AcceptConnectivity);
                mhat.CurrentRun.ResolvedCount = mhat.ResolvedDisconnections;

                _hasUnsavedChanges = true;

                // Auto-save if enabled
                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    Save();
                }
            }
        }

        /// <summary>
        /// Clears all MHAT data from the current configuration.
        /// </summary>
        public void ClearMHATData()
        {
            if (_currentConfiguration != null)
            {
                _currentConfiguration.MHAT = new MHATConfiguration();
                _hasUnsavedChanges = true;

                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    Save();
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Merges fresh MHAT scan results with existing config errors.
        /// For each pair in the fresh scan, the merged entry takes the AcceptConnectivity and IsResolved
        /// flags from the existing config if the pair already exists there.
        /// Pairs in the config that are not present in the fresh scan are appended after the fresh entries.
        /// Preserves all grouping and ordering from the fresh scan (fresh scan order = working order).
        /// </summary>
        public List<MHATErrorEntry> MergeMHATResultsWithConfig(List<MHATErrorEntry> freshErrors)
        {
            // The fresh scan order becomes the working order of the result. Flags from stored
            // entries are written onto the fresh entry objects themselves, so the caller's list
            // items are changed in place.
            var existingErrors = GetMHATErrors();

            // With no stored errors the fresh list is returned as given. With no fresh errors the
            // stored list itself is returned, not a copy.
            if (existingErrors == null || existingErrors.Count == 0)
            {
                return freshErrors ?? new List<MHATErrorEntry>();
            }

            if (freshErrors == null || freshErrors.Count == 0)
            {
                return existingErrors;
            }

            // Build lookup: config errors keyed by order-independent connected element pair.
            var existingDictByPair = new Dictionary<string, MHATErrorEntry>();
            // When two stored entries share a pair key, the first one supplies the flags.
            foreach (var error in existingErrors)
            {
                string key = BuildErrorPairKey(error);
                if (!existingDictByPair.ContainsKey(key))
                {
                    existingDictByPair[key] = error;
                }
            }

            // Also build set of pairs already in the fresh scan (any order)
            var freshPairKeys = new Dictionary<string, MHATErrorEntry>();
            foreach (var freshError in freshErrors)
            {
                string key = BuildErrorPairKey(freshError);
                if (!freshPairKeys.ContainsKey(key))
                {
                    freshPairKeys[key] = freshError;
                }
            }

            // Walk the FRESH scan in its natural order: preserve grouping, apply AcceptConnectivity
            var merged = new List<MHATErrorEntry>();
            var seenPairKeys = new HashSet<string>();

            foreach (var freshError in freshErrors)
            {
                string key = BuildErrorPairKey(freshError);

                // A fresh entry whose pair key was already taken is dropped, so the result holds
                // one entry per pair.
                if (!seenPairKeys.Contains(key))
                {
                    seenPairKeys.Add(key);

                    if (existingDictByPair.TryGetValue(key, out var existingError))
                    {
                        // Pair already known from config: carry AcceptConnectivity and IsResolved forward
                        freshError.AcceptConnectivity = existingError.AcceptConnectivity;
                        freshError.IsResolved = existingError.IsResolved;
                        Run.InputOutput.Log($"MergeMHATResults: Pair {key} exists in config - applying AcceptConnectivity={existingError.AcceptConnectivity}");
                    }
                    else
                    {
                        Run.InputOutput.Log($"MergeMHATResults: New pair {key} added from fresh run");
                    }

                    merged.Add(freshError);
                }
            }

            // Append any config errors whose pair was NOT found in the fresh scan
            foreach (var existingError in existingErrors)
            {
                string key = BuildErrorPairKey(existingError);

                // Stored entries whose pair is absent from the fresh scan are kept at the end, in
                // stored order and with their own flags.
                if (!seenPairKeys.Contains(key))
                {
                    seenPairKeys.Add(key);
                    merged.Add(existingError);
                    Run.InputOutput.Log($"MergeMHATResults: Keeping config-only pair {key}");
                }
            }

            Run.InputOutput.Log($"MergeMHATResults: Fresh={freshErrors.Count}, Existing={existingErrors.Count}, Merged={merged.Count}");

            return merged;
        }

        /// <summary>
        /// Merges MHAT errors from an already-opened / in-memory window session (tracked + preprocessor)
        /// with the configuration. Unlike <see cref="MergeMHATResultsWithConfig"/>, pairs that exist in the
        /// config but were omitted from the window list are retained so stale grid rows cannot delete them
        /// during a fresh save.
        /// </summary>
        public List<MHATErrorEntry> MergeWindowErrorsWithConfig(List<MHATErrorEntry> windowErrors)
        {
            // Window entries are kept exactly as given, duplicates included. Their flags win, and
            // stored flags are not copied onto them.
            var existingErrors = GetMHATErrors();

            if (existingErrors == null || existingErrors.Count == 0)
            {
                return windowErrors ?? new List<MHATErrorEntry>();
            }

            if (windowErrors == null || windowErrors.Count == 0)
            {
                return existingErrors;
            }

            var windowDictByPair = new Dictionary<string, MHATErrorEntry>();
            foreach (var error in windowErrors)
            {
                string key = BuildErrorPairKey(error);
                if (!windowDictByPair.ContainsKey(key))
                {
                    windowDictByPair[key] = error;
                }
            }

            // Only stored entries whose pair key is missing from the window list are appended,
            // after all window entries.
            var merged = new List<MHATErrorEntry>(windowErrors);
            var seenPairKeys = new HashSet<string>(windowDictByPair.Keys);

            foreach (var existingError in existingErrors)
            {
                string key = BuildErrorPairKey(existingError);
                if (!seenPairKeys.Contains(key))
                {
                    seenPairKeys.Add(key);
                    merged.Add(existingError);
                    Run.InputOutput.Log($"MergeWindowErrors: Keeping config-only pair {key}");
                }
            }

            Run.InputOutput.Log($"MergeWindowErrors: Window={windowErrors.Count}, Existing={existingErrors.Count}, Merged={merged.Count}");

            return merged;
        }

        /// <summary>
        /// Builds a key for an error's connected pair that does not depend on the order of the ids.
        /// Example: connected ids 20 and 10 give "10-20", the same key as 10 and 20. With three or
        /// more ids only the two smallest are used, so 30, 10, 20 also give "10-20". With fewer
        /// than two usable ids the key is the ElementId alone, such as "57", which has no hyphen
        /// and so never equals a pair key. A null error gives an empty string.
        /// </summary>
        internal static string BuildErrorPairKey(MHATErrorEntry error)
        {
            if (error == null)
            {
                return string.Empty;
            }

            var pairIds = new List<long>();
            // Integer ids take precedence. The string list is used only when there are fewer than
            // two integer ids.
            if (error.ConnectedElementIdsInt != null && error.ConnectedElementIdsInt.Count >= 2)
            {
                pairIds.AddRange(error.ConnectedElementIdsInt);
            }
            else if (error.ConnectedElements != null && error.ConnectedElements.Count >= 2)
            {
                foreach (var connectedId in error.ConnectedElements)
                {
                    // Entries that Run.ElementIdHelper cannot parse are skipped. A two-entry
                    // string list with one unparseable entry therefore falls back to the ElementId
                    // key.
                    if (Run.ElementIdHelper.TryParse(connectedId, out var parsed))
                    {
                        pairIds.Add(parsed);
                    }
                }
            }

            if (pairIds.Count < 2)
            {
                return $"{error.ElementId}";
            }

            pairIds.Sort();
            return $"{pairIds[0]}-{pairIds[1]}";
        }

        #endregion

        #region Clash Methods

        /// <summary>
        /// Gets the Clash configuration, creating it if it doesn't exist.
        /// </summary>
        public ClashConfiguration GetClashConfiguration()
        {
            if (_currentConfiguration == null)
                return null;

            if (_currentConfiguration.Clashes == null)
            {
                _currentConfiguration.Clashes = new ClashConfiguration();
            }

            return _currentConfiguration.Clashes;
        }

        /// <summary>
        /// Gets all clash pairs from the current configuration.
        /// </summary>
        public List<ClashEntry> GetClashPairs()
        {
            var clashData = GetClashConfiguration();
            return clashData?.ClashPairs ?? new List<ClashEntry>();
        }

        /// <summary>
        /// Checks if clash data exists for the current project.
        /// </summary>
        public bool HasClashData()
        {
            var clashData = GetClashConfiguration();
            return clashData != null && clashData.HasData;
        }

        /// <summary>
        /// Gets clash summary statistics.
        /// </summary>
        /// <returns>Tuple with (TotalPairs, Resolved, Unresolved, LastUploadDate, SourceFileName).</returns>
        public (int Total, int Resolved, int Unresolved, DateTime? LastUploadDate, string SourceFile) GetClashSummary()
        {
            var clashData = GetClashConfiguration();
            if (clashData == null || !clashData.HasData)
                return (0, 0, 0, null, null);

            return (
                clashData.TotalClashPairs,
                clashData.ResolvedCount,
                clashData.UnresolvedCount,
                clashData.LastUploadDate,
                clashData.SourceFileName
            );
        }

        /// <summary>
        /// Saves clash pairs to the current configuration.
        /// </summary>
        /// <param name="clashPairs">List of element ID pairs (Item1 = moving element, Item2 = target element)</param>
        /// <param name="sourceFileName">Name of the uploaded file</param>
        /// <param name="sourceFilePath">Full path of the uploaded file</param>
        public void SaveClashPairs(List<(long Item1, long Item2)> clashPairs, string sourceFileName, string sourceFilePath)
        {
            // New pairs start as UnResolved. Pairs already stored keep their status because
            // incoming status does not win here.
            if (_currentConfiguration == null)
            {
                CreateNewConfiguration();
            }

            if (_currentConfiguration.Clashes == null)
            {
                _currentConfiguration.Clashes = new ClashConfiguration();
            }

            var clashData = _currentConfiguration.Clashes;

            // Convert incoming pairs to ClashEntry objects
            var incomingEntries = clashPairs?.Select(p => ClashEntry.FromIntPair(p.Item1, p.Item2, DataStructure.Calvefen.Status.UnResolved)).ToList()
                ?? new List<ClashEntry>();

            // UNION without destructive reset: raw Excel upload should never remove existing rows.
            var mergedPairs = UnionClashLedger(clashData.ClashPairs, incomingEntries, incomingStatusWins: false);

            clashData.ClashPairs = mergedPairs;
            clashData.TotalClashPairs = mergedPairs.Count;
            // Totals are recomputed from the merged ledger, so they count stored rows as well as
            // new ones.
            clashData.ResolvedCount = mergedPairs.Count(e =>
                RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.ParseClashStatus(e.Status, e.IsResolved) == DataStructure.Calvefen.Status.Resolved);
            clashData.LastUploadDate = DateTime.Now;
            // Source name and path always reflect the latest upload, although earlier rows stay in
            // the ledger.
            clashData.SourceFileName = sourceFileName;
            clashData.SourceFilePath = sourceFilePath;

            _hasUnsavedChanges = true;

            Run.InputOutput.Log($"SaveClashPairs: Unioned {incomingEntries.Count} incoming pair(s) into {mergedPairs.Count} persisted clash pair(s) from '{sourceFileName}'");

            // Auto-save if enabled
            if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
            {
                Save();
            }

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Saves processed clash data in Unique ID format to the configuration.
        /// Each entry contains resolved element IDs that were stored as UniqueId1 and UniqueId2.
        /// </summary>
        /// <param name="processedClashData">List of (UniqueId1, UniqueId2) tuples with resolved element IDs</param>
        /// <param name="sourceFileName">Name of the source file</param>
        /// <param name="sourceFilePath">Path of the source file</param>
        public void SaveProcessedClashData(List<(string UniqueId1, string UniqueId2)> processedClashData, string sourceFileName, string sourceFilePath)
        {
            if (_currentConfiguration == null)
            {
                CreateNewConfiguration();
            }

            if (_currentConfiguration.Clashes == null)
            {
                _currentConfiguration.Clashes = new ClashConfiguration();
            }

            var clashData = _currentConfiguration.Clashes;

            // Convert incoming pairs to ClashEntry objects
            var incomingEntries = processedClashData?.Select(p => ClashEntry.FromStringPair(p.UniqueId1, p.UniqueId2, DataStructure.Calvefen.Status.UnResolved)).ToList()
                ?? new List<ClashEntry>();

            // UNION without destructive reset: Raw Data processing should append, not replace.
            var mergedPairs = UnionClashLedger(clashData.ClashPairs, incomingEntries, incomingStatusWins: false);

            clashData.ClashPairs = mergedPairs;
            clashData.TotalClashPairs = mergedPairs.Count;
            clashData.ResolvedCount = mergedPairs.Count(e =>
                RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.ParseClashStatus(e.Status, e.IsResolved) == DataStructure.Calvefen.Status.Resolved);
            clashData.LastUploadDate = DateTime.Now;
            clashData.SourceFileName = sourceFileName;
            clashData.SourceFilePath = sourceFilePath;

            _hasUnsavedChanges = true;

            Run.InputOutput.Log($"SaveProcessedClashData: Unioned {incomingEntries.Count} incoming pair(s) into {mergedPairs.Count} persisted clash pair(s) from '{sourceFileName}'");

            // Auto-save if enabled
            if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
            {
                Save();
            }

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Gets clash pairs as List&lt;(long, long)&gt; for backward compatibility.
        /// </summary>
        public List<(long Item1, long Item2)> GetClashPairsAsIntTuples()
        {
            var clashData = GetClashConfiguration();
            if (clashData?.ClashPairs == null)
                return new List<(long, long)>();

            // Rows without a positive id on both sides are left out.
            return clashData.ClashPairs
                .Where(e => e.ElementId1 > 0 && e.ElementId2 > 0)
                .Select(e => (e.ElementId1, e.ElementId2))
                .ToList();
        }

        /// <summary>
        /// Gets clash pairs as List&lt;(string, string)&gt; for backward compatibility.
        /// </summary>
        public List<(string UniqueId1, string UniqueId2)> GetClashPairsAsStringTuples()
        {
            var clashData = GetClashConfiguration();
            if (clashData?.ClashPairs == null)
                return new List<(string, string)>();

            // Rows missing either unique id are left out, so rows known only by element ids do not
            // appear.
            return clashData.ClashPairs
                .Where(e => !string.IsNullOrEmpty(e.UniqueId1) && !string.IsNullOrEmpty(e.UniqueId2))
                .Select(e => (e.UniqueId1, e.UniqueId2))
                .ToList();
        }

        /// <summary>
        /// Gets clash pairs as List&lt;(string, string, StatusOption, bool)&gt; with status information.
        /// </summary>
        public List<(string UniqueId1, string UniqueId2, DataStructure.Calvefen.StatusOption Status, bool IsRan)> GetClashPairsAsStringTuplesWithStatus()
        {
            lock (ProjectConfigurationFileLock)
            {
                var clashData = GetClashConfiguration();
                if (clashData?.ClashPairs == null)
                    return new List<(string, string, DataStructure.Calvefen.StatusOption, bool)>();

                return clashData.ClashPairs
                    .Where(e => !string.IsNullOrEmpty(e.UniqueId1) && !string.IsNullOrEmpty(e.UniqueId2))
                    .Select(e => (e.UniqueId1, e.UniqueId2, RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.GetPersistedClashStatusOption(e.Status, e.IsResolved), e.IsRan))
                    .ToList();
            }
        }

        /// <summary>
        /// Unions the exact snapshot from the Manage Clashes window into the persisted clash ledger,
        /// with the snapshot's status taking precedence.
        /// Does not prune rows removed in the UI — stale-link policy is the caller's responsibility.
        /// </summary>
        public void WriteExactClashData(
            IReadOnlyList<(string UniqueId1, string UniqueId2, DataStructure.Calvefen.StatusOption Status, bool IsRan)> processedClashData)
        {
            lock (ProjectConfigurationFileLock)
            {
                if (_currentConfiguration == null)
                {
                    _currentConfiguration = ProjectConfiguration.CreateDefault();
                    _configurationFilePath = null;
                    _hasUnsavedChanges = true;
                }

                if (_currentConfiguration.Clashes == null)
                {
                    _currentConfiguration.Clashes = new ClashConfiguration();
                }

                var clashData = _currentConfiguration.Clashes;
                var incomingEntries = (processedClashData ?? Array.Empty<(string, string, DataStructure.Calvefen.StatusOption, bool)>())
                    .Select(pair =>
                    {
                        // Each status is normalized before it is stored, and the snapshot's IsRan
                        // flag is kept.
                        var status = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.NormalizePersistedClashStatusOption(pair.Status);
                        return ClashEntry.FromStringPair(pair.UniqueId1, pair.UniqueId2, status.Value, pair.IsRan);
                    })
                    .ToList();

                // Snapshot status overrides the stored status of matched rows.
                var mergedPairs = UnionClashLedger(clashData.ClashPairs, incomingEntries, incomingStatusWins: true);

                clashData.ClashPairs = mergedPairs;
                clashData.TotalClashPairs = mergedPairs.Count;
                clashData.ResolvedCount = mergedPairs.Count(e =>
                    RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.ParseClashStatus(e.Status, e.IsResolved) == DataStructure.Calvefen.Status.Resolved);
                // An existing upload date is kept; a date is set only when none was recorded.
                clashData.LastUploadDate = clashData.LastUploadDate ?? DateTime.Now;

                _hasUnsavedChanges = true;

                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    TrySaveToFileUnsynchronized(_configurationFilePath);
                }

                Run.InputOutput.Log($"WriteExactClashData: Unioned {incomingEntries.Count} session pair(s) into {mergedPairs.Count} persisted clash pair(s)");

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Unions clash data that includes status information into the persisted clash ledger.
        /// </summary>
        public void ReplaceProcessedClashDataWithStatus(
            IReadOnlyList<(string UniqueId1, string UniqueId2, DataStructure.Calvefen.StatusOption Status)> processedClashData)
        {
            lock (ProjectConfigurationFileLock)
            {
                if (_currentConfiguration == null)
                {
                    _currentConfiguration = ProjectConfiguration.CreateDefault();
                    _configurationFilePath = null;
                    _hasUnsavedChanges = true;
                }

                if (_currentConfiguration.Clashes == null)
                {
                    _currentConfiguration.Clashes = new ClashConfiguration();
                }

                var clashData = _currentConfiguration.Clashes;
                var incomingEntries = (processedClashData ?? Array.Empty<(string, string, DataStructure.Calvefen.StatusOption)>())
                    .Select(pair =>
                    {
                        var status = RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.NormalizePersistedClashStatusOption(pair.Status);
                        // New rows are stored with IsRan false. Because status wins here, a
                        // matched row's IsRan is reset to false as well.
                        return ClashEntry.FromStringPair(pair.UniqueId1, pair.UniqueId2, status.Value, false);
                    })
                    .ToList();

                var mergedPairs = UnionClashLedger(clashData.ClashPairs, incomingEntries, incomingStatusWins: true);

                clashData.ClashPairs = mergedPairs;
                clashData.TotalClashPairs = mergedPairs.Count;
                clashData.ResolvedCount = mergedPairs.Count(e =>
                    RevitPlugin.UI.Views.Samroc.helpers.HubarocHelpers.ParseClashStatus(e.Status, e.IsResolved) == DataStructure.Calvefen.Status.Resolved);
                clashData.LastUploadDate = clashData.LastUploadDate ?? DateTime.Now;

                _hasUnsavedChanges = true;

                // Auto-save if enabled
                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    TrySaveToFileUnsynchronized(_configurationFilePath);
                }

                Run.InputOutput.Log($"ReplaceProcessedClashDataWithStatus: Unioned {incomingEntries.Count} incoming pair(s) into {mergedPairs.Count} persisted clash pair(s)");

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Builds a new ledger from existing and incoming clash entries and changes neither input
        /// list; every entry in the result is a clone. Existing rows keep their order and come
        /// first. Incoming rows that matched nothing follow in their own order. Example: existing
        /// [A, B] and incoming [B', C] give [A, B with any identifiers missing from it taken from
        /// B', C]. This method only adds or updates rows and never removes one.
        /// </summary>
        internal static List<ClashEntry> UnionClashLedger(
            IReadOnlyList<ClashEntry> existing,
            IReadOnlyList<ClashEntry> incoming,
            bool incomingStatusWins)
        {
            var merged = new List<ClashEntry>();
            var byPrimaryKey = new Dictionary<string, ClashEntry>(StringComparer.OrdinalIgnoreCase);
            var byIntKey = new Dictionary<string, ClashEntry>(StringComparer.OrdinalIgnoreCase);

            // An existing row that is null or yields no clash key is dropped from the result. A
            // later row whose key was already seen is skipped, so the first occurrence wins.
            foreach (var e in existing ?? Array.Empty<ClashEntry>())
            {
                if (e == null || !ProjectConfigurationMerger.TryBuildClashKey(e, out var key, out var keyIsStable))
                {
                    continue;
                }

                if (byPrimaryKey.ContainsKey(key))
                {
                    continue;
                }

                var clone = CloneClashEntry(e);
                merged.Add(clone);
                byPrimaryKey[key] = clone;
                // Only rows that also yield an integer key go into the integer lookup. A row known
                // only by its primary key can still be matched through that key.
                if (ProjectConfigurationMerger.TryBuildIntClashKey(clone, out var intKey))
                {
                    byIntKey[intKey] = clone;
                }
            }

            // Kept incoming rows are added to the same lookups. A duplicate later in the incoming
            // list therefore matches the earlier one and is not appended twice.
            foreach (var e in incoming ?? Array.Empty<ClashEntry>())
            {
                if (e == null)
                {
                    continue;
                }

                var incomingEntry = CloneClashEntry(e);
                var matched = FindExistingLedgerEntry(incomingEntry, byPrimaryKey, byIntKey);

                if (matched != null)
                {
                    MergeClashIdentifiers(matched, incomingEntry);
                    // When incomingStatusWins is false, a matched row keeps its stored status,
                    // resolved flag and ran flag, and only gains identifiers it lacked.
                    if (incomingStatusWins)
                    {
                        CopyClashStatus(matched, incomingEntry);
                    }

                    continue;
                }

                // An unmatched incoming row that yields no clash key is discarded.
                if (ProjectConfigurationMerger.TryBuildClashKey(incomingEntry, out var key, out _))
                {
                    merged.Add(incomingEntry);
                    byPrimaryKey[key] = incomingEntry;
                    if (ProjectConfigurationMerger.TryBuildIntClashKey(incomingEntry, out var intKey))
                    {
                        byIntKey[intKey] = incomingEntry;
                    }
                }
            }

            return merged;
        }

        /// <summary>
        /// The primary key is tried first and the integer key is the fallback. An entry known by
        /// element ids alone can then find a row stored with unique ids, as long as both carry
        /// element ids.
        /// </summary>
        private static ClashEntry FindExistingLedgerEntry(
            ClashEntry incomingEntry,
            Dictionary<string, ClashEntry> byPrimaryKey,
            Dictionary<string, ClashEntry> byIntKey)
        {
            if (ProjectConfigurationMerger.TryBuildClashKey(incomingEntry, out var key, out _) &&
                byPrimaryKey.TryGetValue(key, out var byKey))
            {
                return byKey;
            }

            if (ProjectConfigurationMerger.TryBuildIntClashKey(incomingEntry, out var intKey) &&
                byIntKey.TryGetValue(intKey, out var byInt))
            {
                return byInt;
            }

            return null;
        }

        private static ClashEntry CloneClashEntry(ClashEntry source)
        {
            return new ClashEntry
            {
                ElementId1 = source.ElementId1,
                ElementId2 = source.ElementId2,
                UniqueId1 = source.UniqueId1,
                UniqueId2 = source.UniqueId2,
                IsResolved = source.IsResolved,
                Status = source.Status,
                IsRan = source.IsRan
            };
        }

        private static void CopyClashStatus(ClashEntry target, ClashEntry source)
        {
            target.Status = source.Status;
            target.IsResolved = source.IsResolved;
            target.IsRan = source.IsRan;
        }

        /// <summary>
        /// Fills identifiers the target is missing and never overwrites a non-blank unique id or a
        /// non-zero element id. Unique ids are filled before element ids because the orientation
        /// check below compares the target's unique ids after they have been completed.
        /// </summary>
        private static void MergeClashIdentifiers(ClashEntry target, ClashEntry incoming)
        {
            if (string.IsNullOrWhiteSpace(target.UniqueId1) && !string.IsNullOrWhiteSpace(incoming.UniqueId1))
            {
                target.UniqueId1 = incoming.UniqueId1;
            }

            if (string.IsNullOrWhiteSpace(target.UniqueId2) && !string.IsNullOrWhiteSpace(incoming.UniqueId2))
            {
                target.UniqueId2 = incoming.UniqueId2;
            }

            // An incoming row with no element ids has nothing more to add.
            if (incoming.ElementId1 == 0 && incoming.ElementId2 == 0)
            {
                return;
            }

            // True only when both rows list the same unique ids in the same order, compared
            // ignoring case.
            var sameOrderById = !string.IsNullOrWhiteSpace(target.UniqueId1) &&
                !string.IsNullOrWhiteSpace(incoming.UniqueId1) &&
                string.Equals(target.UniqueId1, incoming.UniqueId1, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(target.UniqueId2, incoming.UniqueId2, StringComparison.OrdinalIgnoreCase);

            if (target.ElementId1 == 0 || target.ElementId2 == 0)
            {
                // When the target has no first unique id, the orientation cannot be told, so ids
                // are copied in the incoming order.
                if (sameOrderById || string.IsNullOrWhiteSpace(target.UniqueId1))
                {
                    if (target.ElementId1 == 0)
                    {
                        target.ElementId1 = incoming.ElementId1;
                    }

                    if (target.ElementId2 == 0)
                    {
                        target.ElementId2 = incoming.ElementId2;
                    }
                }
                else
                {
                    // The target stores the pair in reverse order, so the incoming ids are
                    // swapped. Example: target (UniqueId1 b, UniqueId2 a, ids 0 and 0) and
                    // incoming (a, b, ids 10 and 20) leave the target with ElementId1 20 and
                    // ElementId2 10.
                    if (target.ElementId1 == 0)
                    {
                        target.ElementId1 = incoming.ElementId2;
                    }

                    if (target.ElementId2 == 0)
                    {
                        target.ElementId2 = incoming.ElementId1;
                    }
                }
            }
        }
        /// <summary>
        /// Clears all Clash data from the current configuration.
        /// </summary>
        public void ClearClashData()
        {
            if (_currentConfiguration != null)
            {
                // Replaces the section with a new empty one instead of clearing it, so references
                // held elsewhere to the old section still see the old data.
                _currentConfiguration.Clashes = new ClashConfiguration();
                _hasUnsavedChanges = true;

                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    Save();
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        #endregion

        #region Grouping Methods

        /// <summary>
        /// Gets the Grouping configuration, creating it if it doesn't exist.
        /// </summary>
        public GroupingConfiguration GetGroupingConfiguration()
        {
            if (_currentConfiguration == null)
                return null;

            if (_currentConfiguration.Grouping == null)
            {
                _currentConfiguration.Grouping = new GroupingConfiguration();
            }

            return _currentConfiguration.Grouping;
        }

        /// <summary>
        /// Gets all element groups from the current configuration.
        /// </summary>
        public List<ElementGroup> GetElementGroups()
        {
            var groupingData = GetGroupingConfiguration();
            return groupingData?.Groups ?? new List<ElementGroup>();
        }

        /// <summary>
        /// Checks if grouping data exists for the current project.
        /// </summary>
        public bool HasGroupingData()
        {
            var groupingData = GetGroupingConfiguration();
            return groupingData != null && groupingData.HasGroups;
        }

        /// <summary>
        /// Gets grouping summary statistics.
        /// </summary>
        /// <returns>Tuple with (GroupCount, TotalElements, LastModified).</returns>
        public (int GroupCount, int TotalElements, DateTime? LastModified) GetGroupingSummary()
        {
            var groupingData = GetGroupingConfiguration();
            if (groupingData == null || !groupingData.HasGroups)
                return (0, 0, null);

            // The element total is counted from the members, while the group count is the stored
            // TotalGroups.
            int totalElements = groupingData.Groups.Sum(g => g.ElementUniqueIds?.Count ?? 0);
            return (groupingData.TotalGroups, totalElements, groupingData.LastModified);
        }

        /// <summary>
        /// Adds a new element group to the configuration.
        /// </summary>
        /// <param name="group">The group to add</param>
        public void AddElementGroup(ElementGroup group)
        {
            if (_currentConfiguration == null)
            {
                CreateNewConfiguration();
            }

            if (_currentConfiguration.Grouping == null)
            {
                _currentConfiguration.Grouping = new GroupingConfiguration();
            }

            var groupingData = _currentConfiguration.Grouping;
            // The group is stored by reference, so later changes the caller makes to it show up in
            // the configuration.
            groupingData.Groups.Add(group);
            groupingData.TotalGroups = groupingData.Groups.Count;
            groupingData.LastModified = DateTime.Now;

            _hasUnsavedChanges = true;

            Run.InputOutput.Log($"AddElementGroup: Added group '{group.GroupName}' with {group.ElementUniqueIds.Count} elements");

            // Auto-save if enabled
            if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
            {
                Save();
            }

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Adds multiple element groups to the configuration.
        /// </summary>
        /// <param name="groups">The groups to add</param>
        public void AddElementGroups(List<ElementGroup> groups)
        {
            if (groups == null || groups.Count == 0)
                return;

            if (_currentConfiguration == null)
            {
                CreateNewConfiguration();
            }

            if (_currentConfiguration.Grouping == null)
            {
                _currentConfiguration.Grouping = new GroupingConfiguration();
            }

            var groupingData = _currentConfiguration.Grouping;
            // Groups are appended without any check for existing ids or names.
            groupingData.Groups.AddRange(groups);
            groupingData.TotalGroups = groupingData.Groups.Count;
            groupingData.LastModified = DateTime.Now;

            _hasUnsavedChanges = true;

            Run.InputOutput.Log($"AddElementGroups: Added {groups.Count} groups");

            // Auto-save if enabled
            if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
            {
                Save();
            }

            ConfigurationChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Removes an element group by ID.
        /// </summary>
        /// <param name="groupId">The ID of the group to remove</param>
        /// <returns>True if the group was removed</returns>
        public bool RemoveElementGroup(string groupId)
        {
            var groupingData = GetGroupingConfiguration();
            if (groupingData?.Groups == null)
                return false;

            // Only the first group with this id is removed, and ids are compared ordinally.
            var group = groupingData.Groups.FirstOrDefault(g => g.GroupId == groupId);
            if (group != null)
            {
                groupingData.Groups.Remove(group);
                groupingData.TotalGroups = groupingData.Groups.Count;
                groupingData.LastModified = DateTime.Now;

                _hasUnsavedChanges = true;

                Run.InputOutput.Log($"RemoveElementGroup: Removed group '{group.GroupName}'");

                // Auto-save if enabled
                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    Save();
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Updates an element group.
        /// </summary>
        /// <param name="updatedGroup">The updated group data</param>
        /// <returns>True if the group was updated</returns>
        public bool UpdateElementGroup(ElementGroup updatedGroup)
        {
            var groupingData = GetGroupingConfiguration();
            if (groupingData?.Groups == null || updatedGroup == null)
                return false;

            var existingIndex = groupingData.Groups.FindIndex(g => g.GroupId == updatedGroup.GroupId);
            if (existingIndex >= 0)
            {
                // The stored object is replaced as a whole. TotalGroups stays correct because the
                // count does not change.
                groupingData.Groups[existingIndex] = updatedGroup;
                groupingData.LastModified = DateTime.Now;

                _hasUnsavedChanges = true;

                Run.InputOutput.Log($"UpdateElementGroup: Updated group '{updatedGroup.GroupName}'");

                // Auto-save if enabled
                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    Save();
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears all grouping data from the current configuration.
        /// </summary>
        public void ClearGroupingData()
        {
            if (_currentConfiguration != null)
            {
                _currentConfiguration.Grouping = new GroupingConfiguration();
                _hasUnsavedChanges = true;

                if (_currentConfiguration.AutoSaveEnabled && !string.IsNullOrEmpty(_configurationFilePath))
                {
                    Save();
                }

                ConfigurationChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Converts groups to HashSet format for compatibility with existing grouping code.
        /// </summary>
        public HashSet<HashSet<string>> GetGroupsAsHashSets()
        {
            var groups = GetElementGroups();
            // The outer set compares inner sets by reference, so two groups with identical members
            // still give two entries.
            var result = new HashSet<HashSet<string>>();

            foreach (var group in groups)
            {
                // Groups with no members are skipped.
                if (group.ElementUniqueIds != null && group.ElementUniqueIds.Count > 0)
                {
                    result.Add(new HashSet<string>(group.ElementUniqueIds));
                }
            }

            return result;
        }

        /// <summary>
        /// Imports groups from HashSet format (from existing grouping operations).
        /// </summary>
        /// <param name="hashSets">The hash sets to import</param>
        /// <param name="sourceName">Optional name to distinguish this source (e.g., Filter_1, Filter_2)</param>
        public void ImportGroupsFromHashSets(HashSet<HashSet<string>> hashSets, string sourceName = null)
        {
            if (hashSets == null || hashSets.Count == 0)
                return;

            var groups = new List<ElementGroup>();
            // Numbering starts at 1 on each call and follows the set's enumeration order, so names
            // such as "Filter_1 Group 1" repeat across separate imports.
            int index = 1;

            foreach (var hashSet in hashSets)
            {
                var group = new ElementGroup
                {
                    GroupName = sourceName != null ? $"{sourceName} Group {index}" : $"Imported Group {index}",
                    ElementUniqueIds = hashSet.ToList(),
                    CreatedAt = DateTime.Now
                };
                groups.Add(group);
                index++;
            }

            AddElementGroups(groups);
        }

        #endregion
        /// <summary>
        /// Event arguments for configuration events.
        /// </summary>
        public class ConfigurationEventArgs : EventArgs
        {
            public ProjectConfiguration Configuration { get; set; }

            public string FilePath { get; set; }
        }

        /// <summary>
        /// Event arguments for configuration error events.
        /// </summary>
        public class ConfigurationErrorEventArgs : EventArgs
        {
            public string Message { get; set; }

            public Exception Exception { get; set; }
        }
    }
}
