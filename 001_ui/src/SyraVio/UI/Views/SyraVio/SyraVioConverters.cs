/*
 * Supplies WPF binding helpers for the clash views: two converters that turn a selection flag into
 * a white or black text brush, one that shrinks a height by a fixed padding with a floor, an array
 * of the ClashStatus values, a resolver that finds the CYMEVIO context for a UI element, and
 * TestItem, a change-notifying model for one clash test entry. The converters are independent of
 * each other and only convert one way. The resolver tries the element itself, then its window,
 * then its ancestors, before falling back to a static active context.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Run;

namespace SyraVio.UI.Views.SyraVio
{
    // Have to define Custom Coverters.
    public class BoolToForegroundConverter : IValueConverter
    {
        /// <summary>
        /// Maps a selection flag to a text brush: true gives white and false gives black. The value
        /// is unboxed directly, so a null or non-bool input throws instead of falling back to a
        /// default brush.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isSelected = (bool)value;
            return isSelected ? Brushes.White : Brushes.Black;
        }

        /// <summary>
        /// Binding is one-way only; any attempt to push a brush back into the source throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Multi-binding form of the same mapping; only the first bound value is read and any further
    /// values are ignored.
    /// </summary>
    public class SelectedToForegroundConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length > 0 && values[0] is bool isSelected)
            {
                return isSelected ? Brushes.White : Brushes.Black;
            }
            // Reached when no values are bound or the first is not a bool, for example an unset
            // value while the binding is still resolving, so the text stays black.
            return Brushes.Black;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    /// <summary>
    /// Derives an available height by subtracting a fixed padding from a container height, never
    /// going below a floor. For 500 the result is 444; for 230 the subtraction gives 174, which is
    /// raised to 200.
    /// </summary>
    public class HeightReducerConverter : IValueConverter
    {
        private const double MinHeight = 200;
        private const double PaddingHeight = 56;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double height)
            {
                var newHeight = height - PaddingHeight;
                return newHeight > MinHeight ? newHeight : MinHeight;
            }
            // Non-double inputs pass through unchanged, so the target receives whatever the source
            // produced.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }

    public static class ClashStatusEnum
    {
        /// <summary>
        /// Returns every ClashStatus member, queried anew as a fresh array on each read.
        /// </summary>
        public static Array Values => Enum.GetValues(typeof(ClashStatus));
    }

    internal static class CymevioContextResolver
    {
        /// <summary>
        /// Finds the CYMEVIO context in a fixed order: the element's own DataContext, then its
        /// hosting window if that window is itself a CYMEVIO, then the DataContext of each
        /// ancestor, and finally the static CYMEVIO.ActiveContext. A null source returns null
        /// without reaching the fallback.
        /// </summary>
        public static CYMEVIO? Resolve(DependencyObject? source)
        {
            if (source == null)
            {
                return null;
            }

            if (source is FrameworkElement fe && fe.DataContext is CYMEVIO ctx)
            {
                return ctx;
            }

            if (Window.GetWindow(source) is CYMEVIO window)
            {
                return window;
            }

            DependencyObject? current = source;
            while (current != null)
            {
                if (current is FrameworkElement element && element.DataContext is CYMEVIO elementContext)
                {
                    return elementContext;
                }

                // VisualTreeHelper.GetParent only accepts a Visual or Visual3D and throws for
                // other objects, so content elements skip straight to the logical and templated
                // parent checks.
                DependencyObject? visualParent = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? System.Windows.Media.VisualTreeHelper.GetParent(current)
                    : null;
                if (visualParent != null)
                {
                    current = visualParent;
                    continue;
                }

                // When an element has no visual parent, for example one not yet in a rendered
                // tree, the logical parent is tried before the templated parent.
                if (current is FrameworkElement feElement)
                {
                    var logicalParent = LogicalTreeHelper.GetParent(feElement);
                    if (logicalParent != null)
                    {
                        current = logicalParent;
                        continue;
                    }

                    var templatedParent = feElement.TemplatedParent;
                    if (templatedParent != null)
                    {
                        current = templatedParent;
                        continue;
                    }
                }

                if (current is FrameworkContentElement fce)
                {
                    var logicalParent = LogicalTreeHelper.GetParent(fce);
                    if (logicalParent != null)
                    {
                        current = logicalParent;
                        continue;
                    }

                    var templatedParent = fce.TemplatedParent;
                    if (templatedParent != null)
                    {
                        current = templatedParent;
                        continue;
                    }
                }

                // No parent of any kind exists, so the walk ends and the static fallback is
                // returned.
                current = null;
            }

            return CYMEVIO.ActiveContext;
        }
    }

    /// <summary>
    /// Change-notifying model for one clash test entry. Every property setter raises
    /// PropertyChanged, even when the new value equals the old one.
    /// </summary>
    public class TestItem : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private string _name;

        public string Name
        {
            get => _name;
            set { _name = value; OnPropertyChanged(nameof(Name)); }
            }

        /// <summary>
        /// Generated once per instance and never changed, so it tells entries apart even when their
        /// names repeat.
        /// </summary>
        public Guid Id { get; } = Guid.NewGuid();
        /// <summary>
        /// Replacing one of these collections raises no notification; bound views only follow
        /// additions and removals made inside the existing collection.
        /// </summary>
        public ObservableCollection<string> AvailableFiles { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> SelectedFiles1 { get; set; } = new ObservableCollection<string>();
        public ObservableCollection<string> SelectedFiles2 { get; set; } = new ObservableCollection<string>();

        public TestItem()
        {
            // Starts with an empty table, so bindings to TestClashTable do not see null unless a
            // caller assigns it.
            TestClashTable = new TestClashTable();
        }

        private bool _isExpanded = false;
        public bool IsExpanded
        {
            get => _isExpanded;
            set { _isExpanded = value; OnPropertyChanged(nameof(IsExpanded)); }
        }

        private TestClashTable _testClashTable;
        public TestClashTable TestClashTable
        {
            get => _testClashTable;
            set { _testClashTable = value; OnPropertyChanged(nameof(TestClashTable)); }
        }

        private double _tolerance = 0;
        public double Tolerance
        {
            get => _tolerance;
            set { _tolerance = value; OnPropertyChanged(nameof(Tolerance)); }
        }

        // Overview stats
        private int _totalClashCount = 0;
        public int TotalClashCount
        {
            get => _totalClashCount;
            set { _totalClashCount = value; OnPropertyChanged(nameof(TotalClashCount)); }
        }

        private int _activeClashCount = 0;
        public int ActiveClashCount
        {
            get => _activeClashCount;
            set { _activeClashCount = value; OnPropertyChanged(nameof(ActiveClashCount)); }
        }

        private int _resolvedClashCount = 0;
        public int ResolvedClashCount
        {
            get => _resolvedClashCount;
            set { _resolvedClashCount = value; OnPropertyChanged(nameof(ResolvedClashCount)); }
        }

        private int _reviewedClashCount = 0;
        public int ReviewedClashCount
        {
            get => _reviewedClashCount;
            set { _reviewedClashCount = value; OnPropertyChanged(nameof(ReviewedClashCount)); }
        }

        private int _approvedClashCount = 0;
        public int ApprovedClashCount
        {
            get => _approvedClashCount;
            set { _approvedClashCount = value; OnPropertyChanged(nameof(ApprovedClashCount)); }
        }

        private bool _includeImages = false;
        public bool IncludeImages
        {
            get => _includeImages;
            set { _includeImages = value; OnPropertyChanged(nameof(IncludeImages)); }
        }

        private CymevioAppliedClashFilter _appliedClashFilter;
        public CymevioAppliedClashFilter AppliedClashFilter
        {
            get => _appliedClashFilter;
            set { _appliedClashFilter = value; OnPropertyChanged(nameof(AppliedClashFilter)); }
        }
    }
}
