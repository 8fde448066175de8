using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure.Calvefen;

namespace RevitPlugin.UI.Views.Samroc.components
{
    /// <summary>
    /// The status filter of the clash table: a combo box whose items carry the filter name in their Tag,
    /// and the number of rows per status, counted from <see cref="SamrocRows"/>.
    /// </summary>
    public partial class ClashFilter : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty SamrocRowsProperty =
            DependencyProperty.Register(nameof(SamrocRows), typeof(ObservableCollection<CalvefenMainRow>), typeof(ClashFilter),
                new PropertyMetadata(null, OnSamrocRowsChanged));

        private int _allCount, _unresolvedCount, _approvedCount, _manualCount, _resolvedCount, _newClashCount, _deletedCount;

        public ClashFilter()
        {
            InitializeComponent();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>Raised when the user picks another status.</summary>
        public event SelectionChangedEventHandler StatusFilterChanged;

        public ObservableCollection<CalvefenMainRow> SamrocRows
        {
            get => (ObservableCollection<CalvefenMainRow>)GetValue(SamrocRowsProperty);
            set => SetValue(SamrocRowsProperty, value);
        }

        public int AllCount { get => _allCount; private set => Set(ref _allCount, value, nameof(AllCount)); }
        public int UnresolvedCount { get => _unresolvedCount; private set => Set(ref _unresolvedCount, value, nameof(UnresolvedCount)); }
        public int ApprovedCount { get => _approvedCount; private set => Set(ref _approvedCount, value, nameof(ApprovedCount)); }
        public int ManualCount { get => _manualCount; private set => Set(ref _manualCount, value, nameof(ManualCount)); }
        public int ResolvedCount { get => _resolvedCount; private set => Set(ref _resolvedCount, value, nameof(ResolvedCount)); }
        public int NewClashCount { get => _newClashCount; private set => Set(ref _newClashCount, value, nameof(NewClashCount)); }
        public int DeletedCount { get => _deletedCount; private set => Set(ref _deletedCount, value, nameof(DeletedCount)); }

        private void Set(ref int field, int value, string name)
        {
            // Equal values raise no PropertyChanged, so an unchanged recount does not refresh
            // bindings.
            if (field == value) return;
            field = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void StatusFilterComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            StatusFilterChanged?.Invoke(sender, e);
        }

        private static void OnSamrocRowsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var filter = (ClashFilter)d;
            // Handlers are detached from the replaced collection and its rows so those rows stop
            // triggering recounts.
            if (e.OldValue is ObservableCollection<CalvefenMainRow> oldRows)
            {
                oldRows.CollectionChanged -= filter.OnRowsCollectionChanged;
                foreach (var row in oldRows.Where(r => r != null))
                    row.PropertyChanged -= filter.OnRowPropertyChanged;
            }
            if (e.NewValue is ObservableCollection<CalvefenMainRow> newRows)
            {
                newRows.CollectionChanged += filter.OnRowsCollectionChanged;
                foreach (var row in newRows.Where(r => r != null))
                    row.PropertyChanged += filter.OnRowPropertyChanged;
            }
            // This also runs when SamrocRows becomes null, which sets every count to zero.
            filter.UpdateCounts();
        }

        private void OnRowsCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Leaving rows lose the handler and entering rows gain it, so status edits are tracked
            // for just the rows currently held.
            if (e.OldItems != null)
                foreach (CalvefenMainRow row in e.OldItems)
                    if (row != null) row.PropertyChanged -= OnRowPropertyChanged;
            if (e.NewItems != null)
                foreach (CalvefenMainRow row in e.NewItems)
                    if (row != null) row.PropertyChanged += OnRowPropertyChanged;
            UpdateCounts();
        }

        private void OnRowPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a status change can alter the counts, so other row properties are ignored.
            if (e.PropertyName == nameof(CalvefenMainRow.StatusCurrent))
                UpdateCounts();
        }

        private void UpdateCounts()
        {
            // Row and collection events may arrive off the UI thread, so the recount is queued on
            // the dispatcher and the bound counts change only on the UI thread.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new System.Action(UpdateCounts));
                return;
            }

            // Null rows are left out of every count, AllCount included.
            var rows = SamrocRows?.Where(r => r != null).ToList() ?? new System.Collections.Generic.List<CalvefenMainRow>();
            // A row with a null StatusCurrent counts toward AllCount but no status, so the status
            // counts can sum to less: five rows, one without status, give AllCount 5 and a status
            // total of 4.
            int Count(Status status) => rows.Count(r => r.StatusCurrent?.Value == status);

            AllCount = rows.Count;
            UnresolvedCount = Count(Status.UnResolved);
            ApprovedCount = Count(Status.Approved);
            ManualCount = Count(Status.Manual);
            ResolvedCount = Count(Status.Resolved);
            NewClashCount = Count(Status.NewClash);
            DeletedCount = Count(Status.Deleted);
        }
    }
}
