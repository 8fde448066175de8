/*
 * Manages a table of configuration files to be merged. The table sits inside a step that otherwise
 * shows an upload area, pipe category options and a create-new option. Files come in through
 * TryShowMergeTable or TryAddMergeFiles, which read them with
 * ProjectConfigurationMerger.TryReadSources and subscribe to each row's property changes. Row
 * edits keep the clearance choice to one row and update a text preview. Removing the last row,
 * cancelling, confirming or asking for more files raises events for the owner, which does the
 * loading and merging itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RevitPlugin_Solvivo_rest.UI.Helpers;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Wpf = System.Windows;

namespace RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps
{
    /// <summary>Thin wrapper exposing control references and lightweight merge events.</summary>
    public partial class ProjectConfigStepView : UserControl
    {
        /// <summary>
        /// Bound as the grid's item source in the constructor. Every row added here gets
        /// MergeRow_PropertyChanged attached, and ClearMergeRows or the remove handler detaches it
        /// again.
        /// </summary>
        private readonly ObservableCollection<ProjectConfigMergeSourceRow> _mergeRows =
            new ObservableCollection<ProjectConfigMergeSourceRow>();
        /// <summary>
        /// Set while SelectExclusiveClearance is clearing other rows, so nested calls made during
        /// that loop return at once.
        /// </summary>
        private bool _isUpdatingClearanceSelection;

        public ProjectConfigStepView()
        {
            InitializeComponent();
            MergeSourceGrid.ItemsSource = _mergeRows;
        }

        public Wpf.Controls.Border UploadAreaBorder => ConfigUploadArea;
        public Wpf.Controls.Border LoadedCard => ConfigLoadedCard;
        public TextBlock UploadHintText => ConfigUploadHintText;
        public TextBlock FileNameText => ConfigFileNameText;
        public TextBlock ProjectNameText => ConfigProjectNameText;
        public TextBlock LastModifiedText => ConfigLastModifiedText;
        public Button RemoveConfigBtn => RemoveConfigButton;
        public Button CreateNewConfigBtn => CreateNewConfigButton;
        public CheckBox IncludeWaterPipesCheck => IncludeWaterPipesCheckBox;
        public CheckBox IncludeSprinklerPipesCheck => IncludeSprinklerPipesCheckBox;
        /// <summary>
        /// True only while the card is Visible; Hidden and Collapsed both count as not shown.
        /// </summary>
        public bool IsMergeTableVisible => ConfigMergeTableCard.Visibility == Wpf.Visibility.Visible;

        public event EventHandler MergeCancelled;
        public event EventHandler AddMoreFilesRequested;
        public event EventHandler<ProjectConfigMergeConfirmedEventArgs> MergeConfirmed;

        /// <summary>
        /// Replaces all current rows with the files read from filePaths and shows the table. If
        /// reading fails, error comes from the merger and the rows and layout stay as they were.
        /// </summary>
        public bool TryShowMergeTable(IReadOnlyList<string> filePaths, out string error)
        {
            if (
                !ProjectConfigurationMerger.TryReadSources(
                    filePaths,
                    out var sources,
                    out error
                )
            )
            {
                return false;
            }

            ReplaceRows(sources);
            ShowMergeTable();
            return true;
        }

        /// <summary>
        /// Appends files to the current table, skipping blank paths and paths already listed,
        /// compared case-insensitively. For example, with C:\a.json listed, passing c:\A.json and
        /// C:\b.json reads only C:\b.json. Returns true with nothing changed when no new path
        /// remains, and does not change which cards are visible.
        /// </summary>
        public bool TryAddMergeFiles(IReadOnlyList<string> filePaths, out string error)
        {
            error = null;
            if (filePaths == null || filePaths.Count == 0)
            {
                error = "No configuration files were provided.";
                return false;
            }

            var existing = new HashSet<string>(
                _mergeRows.Select(row => row.FilePath),
                StringComparer.OrdinalIgnoreCase
            );
            var newPaths = filePaths
                .Where(path => !string.IsNullOrWhiteSpace(path))
                .Where(path => !existing.Contains(path))
                .ToList();
            if (newPaths.Count == 0)
            {
                return true;
            }

            if (
                !ProjectConfigurationMerger.TryReadSources(
                    newPaths,
                    out var sources,
                    out error
                )
            )
            {
                return false;
            }

            // New rows go after the existing ones, so positions used later as confirm indexes keep
            // table order.
            foreach (var source in sources)
            {
                source.PropertyChanged += MergeRow_PropertyChanged;
                _mergeRows.Add(source);
            }

            EnsureOneClearanceSelected();
            RefreshMergeTable();
            return true;
        }

        /// <summary>
        /// Clears the rows, detaching their handlers, and shows the upload, pipe category, divider
        /// and create-new cards again. The loaded-file card is left as it is.
        /// </summary>
        public void HideMergeTable()
        {
            ClearMergeRows();
            ConfigMergeTableCard.Visibility = Wpf.Visibility.Collapsed;
            ConfigUploadArea.Visibility = Wpf.Visibility.Visible;
            PipeCategoryCard.Visibility = Wpf.Visibility.Visible;
            OrDividerGrid.Visibility = Wpf.Visibility.Visible;
            CreateNewConfigCard.Visibility = Wpf.Visibility.Visible;
        }

        /// <summary>
        /// Detaches the old rows first so they stop updating this view. If no incoming row is
        /// marked for clearance, the first one is marked.
        /// </summary>
        private void ReplaceRows(IEnumerable<ProjectConfigMergeSourceRow> sources)
        {
            ClearMergeRows();

            foreach (var source in sources)
            {
                source.PropertyChanged += MergeRow_PropertyChanged;
                _mergeRows.Add(source);
            }

            if (_mergeRows.Count > 0 && !_mergeRows.Any(row => row.UseClearance))
            {
                _mergeRows[0].UseClearance = true;
            }

            RefreshMergeTable();
        }

        private void ClearMergeRows()
        {
            foreach (var row in _mergeRows)
            {
                row.PropertyChanged -= MergeRow_PropertyChanged;
            }

            _mergeRows.Clear();
        }

        private void ShowMergeTable()
        {
            ConfigMergeTableCard.Visibility = Wpf.Visibility.Visible;
            ConfigUploadArea.Visibility = Wpf.Visibility.Collapsed;
            ConfigLoadedCard.Visibility = Wpf.Visibility.Collapsed;
            PipeCategoryCard.Visibility = Wpf.Visibility.Collapsed;
            OrDividerGrid.Visibility = Wpf.Visibility.Collapsed;
            CreateNewConfigCard.Visibility = Wpf.Visibility.Collapsed;
        }

        /// <summary>
        /// Any property change on a row refreshes the preview. Turning UseClearance on also clears
        /// it on the other rows, so the column acts like a radio-button group.
        /// </summary>
        private void MergeRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (sender is not ProjectConfigMergeSourceRow row)
            {
                return;
            }

            if (e.PropertyName == nameof(ProjectConfigMergeSourceRow.UseClearance)
                && row.UseClearance)
            {
                SelectExclusiveClearance(row);
            }

            UpdateMergePreview();
        }

        private void SelectExclusiveClearance(ProjectConfigMergeSourceRow selectedRow)
        {
            if (_isUpdatingClearanceSelection)
            {
                return;
            }

            _isUpdatingClearanceSelection = true;
            try
            {
                foreach (var source in _mergeRows)
                {
                    if (!ReferenceEquals(source, selectedRow) && source.UseClearance)
                    {
                        source.UseClearance = false;
                    }
                }
            }
            finally
            {
                _isUpdatingClearanceSelection = false;
            }
        }

        /// <summary>
        /// Marks the first row only when rows exist and none is marked, so an existing choice is
        /// never moved.
        /// </summary>
        private void EnsureOneClearanceSelected()
        {
            if (_mergeRows.Count == 0 || _mergeRows.Any(row => row.UseClearance))
            {
                return;
            }

            _mergeRows[0].UseClearance = true;
        }

        /// <summary>
        /// The button reads 'Use this file' for zero or one row and 'Merge and save' otherwise. It
        /// is disabled only when the table is empty.
        /// </summary>
        private void RefreshMergeTable()
        {
            MergeSourceGrid.Items.Refresh();
            UpdateMergePreview();
            ConfirmMergeButton.Content = _mergeRows.Count <= 1 ? "Use this file" : "Merge and save";
            ConfirmMergeButton.IsEnabled = _mergeRows.Count > 0;
        }

        /// <summary>
        /// Zero and one rows get fixed messages. With two or more rows, clearance comes from the
        /// first marked row, or the first row if none is marked, and grouping lists every
        /// IncludeGrouping row in table order. For example, rows A (clearance), B and C with
        /// grouping on B and C give 'Clearance from A. Grouping from B, C.'
        /// </summary>
        private void UpdateMergePreview()
        {
            if (_mergeRows.Count == 0)
            {
                MergePreviewText.Text = "Add at least one configuration file.";
                return;
            }

            if (_mergeRows.Count == 1)
            {
                MergePreviewText.Text =
                    "Only one file is left. It will be loaded as-is, without merging.";
                return;
            }

            var clearance = _mergeRows.FirstOrDefault(row => row.UseClearance) ?? _mergeRows[0];
            var groupingSources = _mergeRows
                .Where(row => row.IncludeGrouping)
                .Select(row => row.FileName)
                .ToList();

            var groupingText =
                groupingSources.Count == 0
                    ? "No grouping will be copied."
                    : "Grouping from " + string.Join(", ", groupingSources) + ".";

            MergePreviewText.Text =
                "Clearance from "
                + clearance.FileName
                + ". "
                + groupingText
                + " Clashes, MHAT, pins, and error logs from all listed files will be merged. Clash statuses are kept.";
        }

        /// <summary>
        /// The button's DataContext is the row it sits in; other senders are ignored. Removing the
        /// last row hides the table and raises MergeCancelled, just like cancel. Removing the
        /// clearance row moves clearance to the first remaining row when no other row is marked.
        /// </summary>
        private void RemoveMergeSourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (
                sender is not Button
                    {
                        DataContext: ProjectConfigMergeSourceRow row
                    } button
            )
            {
                return;
            }

            var removedClearance = row.UseClearance;
            row.PropertyChanged -= MergeRow_PropertyChanged;
            _mergeRows.Remove(row);

            if (_mergeRows.Count == 0)
            {
                HideMergeTable();
                MergeCancelled?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (removedClearance)
            {
                EnsureOneClearanceSelected();
            }

            RefreshMergeTable();
        }

        private void AddMoreConfigFilesButton_Click(object sender, RoutedEventArgs e)
        {
            AddMoreFilesRequested?.Invoke(this, EventArgs.Empty);
        }

        private void CancelMergeTableButton_Click(object sender, RoutedEventArgs e)
        {
            HideMergeTable();
            MergeCancelled?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Builds parallel lists in table order, so ClearanceIndex and GroupingIndexes are
        /// positions in Configs and FilePaths. If several rows are marked for clearance, the last
        /// one wins. For example, three rows with clearance on row 1 and grouping on rows 0 and 2
        /// give ClearanceIndex 1 and GroupingIndexes [0, 2].
        /// </summary>
        private void ConfirmMergeButton_Click(object sender, RoutedEventArgs e)
        {
            if (_mergeRows.Count == 0)
            {
                return;
            }

            EnsureOneClearanceSelected();
            var clearanceIndex = 0;
            var groupingIndexes = new List<int>();
            var configs = new List<ProjectConfiguration>();
            var filePaths = new List<string>();

            for (int i = 0; i < _mergeRows.Count; i++)
            {
                var row = _mergeRows[i];
                configs.Add(row.Config);
                filePaths.Add(row.FilePath);

                if (row.UseClearance)
                {
                    clearanceIndex = i;
                }

                if (row.IncludeGrouping)
                {
                    groupingIndexes.Add(i);
                }
            }

            MergeConfirmed?.Invoke(
                this,
                new ProjectConfigMergeConfirmedEventArgs
                {
                    Configs = configs,
                    FilePaths = filePaths,
                    ClearanceIndex = clearanceIndex,
                    GroupingIndexes = groupingIndexes,
                }
            );
        }
    }

    /// <summary>
    /// ClearanceIndex and GroupingIndexes index into Configs and FilePaths, which share the table's
    /// order.
    /// </summary>
    public class ProjectConfigMergeConfirmedEventArgs : EventArgs
    {
        public IReadOnlyList<ProjectConfiguration> Configs { get; set; }
        public IReadOnlyList<string> FilePaths { get; set; }
        public int ClearanceIndex { get; set; }
        public IReadOnlyList<int> GroupingIndexes { get; set; }
    }
}
