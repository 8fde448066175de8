/*
 * Backs one merge-source row in the project setup wizard and raises change notifications for
 * binding. IncludeGrouping and UseClearance are the real choices. UseAllFromFile is a combined
 * switch that SyncUseAllFromFile keeps in step with them, and turning it on sets both underlying
 * flags through their setters. The count properties feed read-only labels.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RevitPlugin_Solvivo_rest.UI.Views.Wizard
{
    /// <summary>
    /// One configuration file (model copy) available for merge in the project setup wizard.
    /// Grouping / clearance / MHAT selection only.
    /// </summary>
    public class ProjectConfigMergeSourceRow : INotifyPropertyChanged
    {
        private bool _includeGrouping;
        private bool _useClearance;
        private bool _useAllFromFile;

        public string FilePath { get; set; }
        public string FileName { get; set; }

        public ProjectConfiguration Config { get; set; }

        public int GroupCount { get; set; }
        public int ClashCount { get; set; }
        public int MhatCount { get; set; }
        public int ErrorLogCount { get; set; }
        public int PinCount { get; set; }

        public bool HasGroups => GroupCount > 0;

        public string GroupingLabel => HasGroups
            ? GroupCount + " groups"
            : "None";

        /// <summary>
        /// Example: counts 5, 2, 0 and 1 give Clashes 5 · MHAT 2 · Errors 0 · Pins 1.
        /// </summary>
        public string AlwaysMergedLabel =>
            $"Clashes {ClashCount} · MHAT {MhatCount} · Errors {ErrorLogCount} · Pins {PinCount}";

        /// <summary>Include grouping from this file when project sources are assembled.</summary>
        public bool IncludeGrouping
        {
            get => _includeGrouping;
            set
            {
                // The equality guard stops repeated events and keeps the setters and
                // SyncUseAllFromFile from calling each other in a loop.
                if (_includeGrouping == value)
                    return;
                _includeGrouping = value;
                OnPropertyChanged();
                SyncUseAllFromFile();
            }
        }

        /// <summary>Include clearance from this file when project sources are assembled.</summary>
        public bool UseClearance
        {
            get => _useClearance;
            set
            {
                if (_useClearance == value)
                    return;
                _useClearance = value;
                OnPropertyChanged();
                SyncUseAllFromFile();
            }
        }

        /// <summary>
        /// Convenience: when enabled, include grouping (if present) and clearance from this file.
        /// </summary>
        public bool UseAllFromFile
        {
            get => _useAllFromFile;
            set
            {
                if (_useAllFromFile == value)
                    return;

                _useAllFromFile = value;
                OnPropertyChanged();

                // Turning the switch off leaves IncludeGrouping and UseClearance as they are; only
                // turning it on changes them.
                if (value)
                {
                    if (HasGroups)
                    {
                        // If clearance is still off, the sync inside this setter briefly turns the
                        // combined flag back off; setting UseClearance next restores it, so the
                        // switch ends on.
                        IncludeGrouping = true;
                    }

                    UseClearance = true;
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void SyncUseAllFromFile()
        {
            // Example: with 3 groups, clearance on and grouping off gives false; with no groups,
            // clearance on alone gives true.
            bool all =
                UseClearance &&
                (!HasGroups || IncludeGrouping);

            if (_useAllFromFile == all)
                return;

            // This writes the field rather than the property, so the sync does not set off the
            // setter's cascade into the other flags.
            _useAllFromFile = all;
            OnPropertyChanged(nameof(UseAllFromFile));
        }

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is passed.
        /// </summary>
        private void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
