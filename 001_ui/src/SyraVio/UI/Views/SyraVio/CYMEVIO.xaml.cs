using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.ComponentModel;
using System.Linq;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using RevitPlugin.UI.Views.Samroc.EventHandlers;
using SyraVio.UI.Views.SyraVio; 
using System.Windows.Input;
using System.Windows.Shell;
using System.Windows.Media;

namespace SyraVio.UI.Views.SyraVio
{
    public partial class CYMEVIO : Window, INotifyPropertyChanged
    {
      
            private TestItem _selectedTestItem;
            public TestItem SelectedTestItem
            {
                get => _selectedTestItem;
                set { _selectedTestItem = value; OnPropertyChanged(nameof(SelectedTestItem)); }
            }




        /// <summary>
        /// ID: DSCLT11
        /// A property that stores all the clashes along with their files
        /// </summary>
        Dictionary<(string, string), double> _allClashList = new();
        public Dictionary<(string, string), double> AllClashList
        {
            get => _allClashList;
            set { _allClashList = value; OnPropertyChanged(nameof(AllClashList)); }
        }

        /// <summary>
        /// ID: DSCLT19
        /// A property that stores all the `TestItem` elements of each test. This will be visible in the settings page when the wizard is opened. There is one test item for each test.
        /// </summary>
        ObservableCollection<TestItem> _testsDisplayed = new ObservableCollection<TestItem>();
        public ObservableCollection<TestItem> TestsDisplayed
        {
            get => _testsDisplayed;
            set
            {
                _testsDisplayed = value;
                OnPropertyChanged(nameof(TestsDisplayed));
            }
        }

   


        /// <summary>
        /// ID: DSCLT20
        /// A property that manages the number of tests in the `TestsDisplayed` collection
        /// </summary>
        int _test_counter;
        public int test_counter
        {
            get => _test_counter;
            set
            {
                _test_counter = value;
                OnPropertyChanged(nameof(test_counter));
            }
        }

        /// <summary>
        /// ID: DSCLT21
        /// A property that stores the selected files (both full file paths and file name only) from each test.
        /// </summary>
        HashSet<string> _files = new();
        public HashSet<string> Files
        {
            get => _files;
            set
            {
                _files = value;
                OnPropertyChanged(nameof(Files));
            }
        }

        /// <summary>
        /// ID: DSCLT33
        /// Base file set (for `Overwrite` mode clash checking, baseFileUIC etc.)
        /// </summary>
        HashSet<string> _baseFiles = new();
        public HashSet<string> BaseFiles
        {
            get => _baseFiles;
            set
            {
                _baseFiles = value ?? new HashSet<string>();
                OnPropertyChanged(nameof(BaseFiles));
            }
        }




        /// <summary>
        /// ID: DSCLT22
        /// A property that contains the full file paths as well as the filenames of all the selected files
        /// </summary>
        Dictionary<string, string> _belongsToFile = new();
        public Dictionary<string, string> BelongsToFile
        {
            get => _belongsToFile;
            set
            {
                _belongsToFile = value;
                OnPropertyChanged(nameof(BelongsToFile));
            }
        }




        /// <summary>
        /// ID: DSCLT23
        /// A property that contains the list of dispatcher timers (a timer that waits). This will be used to clear up any instances of DispatchTimer when the user closes the settings page.
        /// </summary>
        List<DispatcherTimer> _dispatcherTimers = new List<DispatcherTimer>();

        public List<DispatcherTimer> DispatcherTimers
        {
            get => _dispatcherTimers;
            set
            {
                _dispatcherTimers = value;
                OnPropertyChanged(nameof(DispatcherTimers));
            }
        }

     

        /// <summary>
        /// ID: DSCLT24
        /// A Dictionary which maps `element.UIC` to `element.Category`
        /// </summary>
        Dictionary<string, string> _elementCategory = new();

        public Dictionary<string, string> ElementCategory
        {
            get => _elementCategory;
            set
            {
                _elementCategory = value;
                OnPropertyChanged(nameof(ElementCategory));
            }
        }






        /// <summary>
        /// This maps each file to the categories it contains.
        /// </summary>
        Dictionary<string, HashSet<string>> _fileCategories = new Dictionary<string, HashSet<string>>();

        public Dictionary<string, HashSet<string>> FileCategories
        {
            get => _fileCategories;
            set
            {
                _fileCategories = value;
                OnPropertyChanged(nameof(FileCategories));
            }
        }

       


        /// <summary>
        /// ID: DSCLT26
        /// This stores the verified clash pairs.
        /// </summary>
        HashSet<(string, string)> _verifidClashes = new HashSet<(string, string)>();
        public HashSet<(string, string)> VerifiedClashes
        {
            get => _verifidClashes;
            set
            {
                _verifidClashes = value;
                OnPropertyChanged(nameof(VerifiedClashes));
            }
        }

     

        /// <summary>
        /// ID: DSCLT27
        /// This property stores the conversion values cooresponding to each unit type.
        /// </summary>
        Dictionary<string, long> _conversion = new Dictionary<string, long>();

        public Dictionary<string, long> Conversion
        {
            get => _conversion;
            set
            {
                _conversion = value;
                OnPropertyChanged(nameof(Conversion));
            }
        }


        /// <summary>
        /// ID: DSCLT31
        /// This property tells the user what categories are available in the current fileset.
        /// </summary>
        HashSet<string> _allCategories = new HashSet<string>();
        public HashSet<string> AllCategories
        {
            get => _allCategories;
            set
            {
                _allCategories = value;
                OnPropertyChanged(nameof(AllCategories));
            }
        }

        /// <summary>
        /// Passes a mouse wheel event on to the nearest enclosing scroll viewer.
        /// </summary>
        private void CymevioRootScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (sender is not DependencyObject source) return;

            if (Window.GetWindow(source) == this) return;

            var parentScrollViewer = FindAncestorScrollViewer(source);
            if (parentScrollViewer == null || parentScrollViewer == sender) return;

            e.Handled = true;

            var forwardedEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
            parentScrollViewer.RaiseEvent(forwardedEvent);
        }

        /// <summary>
        /// Walks up the visual tree (falling back to the logical tree) to find the closest scroll viewer.
        /// </summary>
        private static System.Windows.Controls.ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            DependencyObject current = start;
            while (current != null)
            {
                DependencyObject parent = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : null;
                if (parent is System.Windows.Controls.ScrollViewer visualScrollViewer)
                    return visualScrollViewer;

                if (parent != null)
                {
                    current = parent;
                    continue;
                }

                if (current is FrameworkElement frameworkElement)
                {
                    DependencyObject logicalParent = LogicalTreeHelper.GetParent(frameworkElement);
                    if (logicalParent is System.Windows.Controls.ScrollViewer logicalScrollViewer)
                        return logicalScrollViewer;
                    current = logicalParent;
                }
                else if (current is FrameworkContentElement contentElement)
                {
                    DependencyObject logicalParent = LogicalTreeHelper.GetParent(contentElement);
                    if (logicalParent is System.Windows.Controls.ScrollViewer logicalScrollViewer)
                        return logicalScrollViewer;
                    current = logicalParent;
                }
                else
                {
                    current = null;
                }
            }
            return null;
        }

        internal static CYMEVIO ActiveContext { get; private set; }

        public event Action<List<(string, string)>, List<(long, long)>>? UseTheseClashesRequested;

        public void RaiseUseTheseClashesRequested(
        List<(string, string)> processedPairs,
        List<(long, long)> intPairs)
        {

            UseTheseClashesRequested?.Invoke(processedPairs ?? new(), intPairs ?? new());
        }


        public CYMEVIO(
            Dictionary<(string, string), double>ClashList,
            HashSet<string> file,
            HashSet<string> baseFiles,
            Dictionary<string, string> belongsToFile,
            Dictionary<string, string> ElementCategory,
            Dictionary<string, HashSet<string>> fileCategories,
             HashSet<(string, string)> verifiedClashes,
            Dictionary<string, long> conversion
            )
        {
           
            InitializeComponent();
    ActiveContext = this;
            Height = SystemParameters.WorkArea.Height;
            Top = SystemParameters.WorkArea.Top;
            ; LocationChanged += Window_LocationChanged;



            DataContext = this; // VERY IMPORTANT for bindings to work


        AllClashList = ClashList;
        Files = file;
        BaseFiles = baseFiles ?? new();
        Conversion = conversion;
        this.ElementCategory = ElementCategory;
        Run.InputOutput.Log($"FileCategories: {fileCategories.Count}",filePath: @"C:\Users\user1\Desktop\Sample_MCP\MCPServer\copilot\listener\build\UI\Views\Components\WizardSteps\SyraVio\CYMEVIO.xaml.cs");
        FileCategories = fileCategories;
            Run.InputOutput.Log($"FileCategories: {FileCategories.Count}", filePath: @"C:\Users\user1\Desktop\Sample_MCP\MCPServer\copilot\listener\build\UI\Views\Components\WizardSteps\SyraVio\CYMEVIO.xaml.cs");
            BelongsToFile = belongsToFile;
            VerifiedClashes = verifiedClashes;


            // Populate AllCategories from the FileCategories dictionary
            HashSet<string> newAllCategories = new HashSet<string>();
            foreach (var fileEntry in fileCategories)
            {
                foreach (string category in fileEntry.Value)
                {
                    newAllCategories.Add(category);
                }
            }
            AllCategories = newAllCategories;
            Run.InputOutput.Log($"AllCategories populated with {newAllCategories.Count} unique categories", filePath: @"C:\Users\user1\Desktop\Sample_MCP\MCPServer\copilot\listener\build\UI\Views\Components\WizardSteps\SyraVio\CYMEVIO.xaml.cs");
            this.TestsDisplayed = new ObservableCollection<TestItem>();

            TestsDisplayed.CollectionChanged += (s, e) =>
            {
                OnPropertyChanged(nameof(TestsDisplayed));
                Run.InputOutput.Log($"CYMEVIO: SOMETHING CHANGED", filePath: @"C:\Users\user1\Desktop\Sample_MCP\MCPServer\copilot\listener\build\UI\Views\Components\WizardSteps\SyraVio\CYMEVIO.xaml.cs");
                Run.InputOutput.Log($"CYMEVIO: TestsDisplayed cnt: {TestsDisplayed.Count}", filePath: @"C:\Users\user1\Desktop\Sample_MCP\MCPServer\copilot\listener\build\UI\Views\Components\WizardSteps\SyraVio\CYMEVIO.xaml.cs");
            };


            var navHandler = ExternalEvenetManager.NavigateHandler;


            EnsureDefaultTest();

        }


        private void EnsureDefaultTest()
        {

            if (TestsDisplayed == null) return;

            if (TestsDisplayed.Count > 0) return;

            test_counter = 1;

            var t = new TestItem
            {
                Name = "Test1",
                AvailableFiles = new ObservableCollection<string>(Files ?? new HashSet<string>())
            };


            TestsDisplayed.Add(t);

        SelectedTestItem = t;

            Run.InputOutput.Log("CYMEVIO: Default test created and selected.", filePath: @"C:\Users\user1\Desktop\Sample_MCP\MCPServer\copilot\listener\build\UI\Views\Components\WizardSteps\SyraVio\CYMEVIO.xaml.cs");
        }





        /// <summary>
        /// event that gets fired when a property change is signalled
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;


        /// <summary>
        /// Helper method
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }





        /// <summary>
        /// This event snaps the settings page to the edges of the work area when it is dragged close to them
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            double edgePadding = 30; // pixels

            var work = SystemParameters.WorkArea;

            if (Math.Abs(Left - work.Left) < edgePadding) Left = work.Left;
            if (Math.Abs(Left + Width - work.Right) < edgePadding) Left = work.Right - Width;

            if (Math.Abs(Top - work.Top) < edgePadding) Top = work.Top;
            if (Math.Abs(Top + Height - work.Bottom) < edgePadding) Top = work.Bottom - Height;
        }

        private void ClashGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }
        private void ClashGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
        }
        protected override void OnClosing(CancelEventArgs e)
        {
            // Clear active CYMEVIO context if this instance owns it
            if (ActiveContext == this)
                ActiveContext = null;

            // Existing timer cleanup
            foreach (var timer in DispatcherTimers)
                timer.Stop();
            DispatcherTimers.Clear();

            base.OnClosing(e);
        }
    }
}
