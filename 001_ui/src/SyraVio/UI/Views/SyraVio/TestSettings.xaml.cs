/*
 * Lets the user pick two groups of files, each narrowed to building-element categories, and
 * optionally two category sets from a hosted category selector. It turns those choices into a
 * clash filter and a filtered clash table for the selected test. When SelectedTest changes, it
 * copies the lookup maps from the resolved context and rebuilds both file lists. The checkbox and
 * list-box handlers keep FilterGroup1 and FilterGroup2 in step with the UI, and after each change
 * they rewrite SelectedTest.AppliedClashFilter. The run button walks AllClashList, keeps each pair
 * with one element in each group (in either order), and stores the counts and a new TestClashTable
 * on the test. The remaining handlers adjust how nested scroll viewers react to the mouse wheel
 * and to bring-into-view requests.
 */
using Run;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using static SyraVio.UI.Views.SyraVio.TestSettings;

namespace SyraVio.UI.Views.SyraVio
{
    /// <summary>
    /// Interaction logic for TestSettings.xaml
    /// </summary>
    public partial class TestSettings : UserControl
    {
        /// <summary>
        /// Backing list for group 2's file list. OnSelectedTestChanged clears and refills it in
        /// place, so a view bound to the collection keeps its binding.
        /// </summary>
        private ObservableCollection<FileCategory> _finalFileCategories2 = new ObservableCollection<FileCategory>();
        private ObservableCollection<FileCategory> _finalFileCategories1 = new ObservableCollection<FileCategory>();

        /// <summary>
        /// Maps an element key to its category name. CheckValid and RunTest_Click look up clash
        /// elements here, and the map is replaced from the resolved context on each SelectedTest
        /// change.
        /// </summary>
        private Dictionary<string, string> ElementCategory { get; set; } = new Dictionary<string, string>();
        /// <summary>
        /// Maps a file name to the set of category names found in that file; it drives which
        /// subcategory checkboxes appear under each file.
        /// </summary>
        private Dictionary<string, HashSet<string>> FileCategories { get; set; } = new Dictionary<string, HashSet<string>>();
        private Dictionary<string, long> Conversion { get; set; } = new Dictionary<string, long>();
        /// <summary>
        /// Unordered element pairs already verified; RunTest_Click checks both (a, b) and (b, a),
        /// so the stored orientation does not matter.
        /// </summary>
        private HashSet<(string, string)> VerifiedClashesList { get; set; } = new HashSet<(string, string)>();
        private HashSet<string> _allCategories = new HashSet<string>();
        /// <summary>
        /// Current group-1 selection: one entry per selected file with the subcategory names ticked
        /// under it. An empty subcategory list means every category in that file is accepted.
        /// </summary>
        public List<SelectedThingsFinally> FilterGroup1 { get; set; } = new List<SelectedThingsFinally>();
        public List<SelectedThingsFinally> FilterGroup2 { get; set; } = new List<SelectedThingsFinally>();

        /// <summary>
        /// Null when the host holds no content or the content is not a CategorySelection, so every
        /// caller uses null checks before reaching the selector.
        /// </summary>
        private CategorySelection CategorySelectionControl => CategorySelectionHost?.Content as CategorySelection;

        public TestSettings()
        {
            InitializeComponent();
            DataContext = this;
            // Subscription to the selector is deferred to Loaded because the hosted content may
            // not be available when the constructor runs.
            Loaded += TestSettings_Loaded;
        }

        private void TestSettings_Loaded(object sender, RoutedEventArgs e)
        {
            if (CategorySelectionControl == null) return;

            // Unsubscribing first keeps exactly one handler attached when Loaded fires more than
            // once, for example after the control is removed from and re-added to the visual tree.
            CategorySelectionControl.FilterSelectionChanged -= CategorySelectionControl_FilterSelectionChanged;
            CategorySelectionControl.FilterSelectionChanged += CategorySelectionControl_FilterSelectionChanged;
        }

        private void CategorySelectionControl_FilterSelectionChanged(object sender, System.EventArgs e)
        {
            RefreshAppliedClashFilter();
        }

        /// <summary>
        /// The category sets only take effect when both A and B are non-empty; a selection on one
        /// side alone is passed along but ignored by BuildAppliedClashFilter. A missing selector
        /// counts as two empty sets.
        /// </summary>
        internal CymevioAppliedClashFilter BuildCurrentAppliedClashFilter()
        {
            var selectedCategoriesA = CategorySelectionControl?.SelectedCategoriesA ?? new HashSet<string>();
            var selectedCategoriesB = CategorySelectionControl?.SelectedCategoriesB ?? new HashSet<string>();
            var useCategoryFilter = selectedCategoriesA.Count > 0 && selectedCategoriesB.Count > 0;

            return BuildAppliedClashFilter(
                FilterGroup1,
                FilterGroup2,
                selectedCategoriesA,
                selectedCategoriesB,
                useCategoryFilter);
        }

        /// <summary>
        /// Keeps SelectedTest.AppliedClashFilter in sync with every selection change; with no test
        /// selected it does nothing.
        /// </summary>
        private void RefreshAppliedClashFilter()
        {
            if (SelectedTest == null) return;

            SelectedTest.AppliedClashFilter = BuildCurrentAppliedClashFilter();
        }

     

        #region DP
        public TestItem SelectedTest
        {
            get { return (TestItem)GetValue(SelectedTestProperty); }
            set { SetValue(SelectedTestProperty, value); }
        }
        public static readonly DependencyProperty SelectedTestProperty =
            DependencyProperty.Register(nameof(SelectedTest), typeof(TestItem), typeof(TestSettings),
                new PropertyMetadata(null, OnSelectedTestChanged));

        /// <summary>
        /// Rebuilds both file lists for the newly selected test. The lookup maps are replaced only
        /// when a context resolves; otherwise the previous maps stay in use. The group lists,
        /// filter groups and category list are all rebuilt, and any exception is logged and
        /// swallowed.
        /// </summary>
        private static void OnSelectedTestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = d as TestSettings;
            var context = CymevioContextResolver.Resolve(instance);
            if (context != null)
            {
                instance.ElementCategory = context.ElementCategory;
                instance.FileCategories = context.FileCategories;
                instance.Conversion = context.Conversion;
                instance.VerifiedClashesList = context.VerifiedClashes;
                InputOutput.Log("ElementCategory: " + instance.ElementCategory.Count.ToString());
            }
            if (instance?.SelectedTest != null)
            {
                try
                {
                    // Clearing the filter groups drops any file or subcategory choices made for
                    // the previous test. The displayed collections are emptied in place rather
                    // than replaced.
                    instance.FilterGroup1.Clear();
                    instance.FilterGroup2.Clear();
                    instance.FinalFileCategories1.Clear();
                    instance.FinalFileCategories2.Clear();

                    // Just for listbox population
                    HashSet<string> allCategories = new HashSet<string>();

                    // Master category list that we want to preserve the order of.
                    var masterCategories = new string[] {
                        "Air Terminals", "Cable Trays", "Cable Tray Fittings", "Columns",
                        "Ducts", "Duct Fittings", "Duct Accessories", "Mechanical Equipment",
                        "Pipes", "Pipe Fittings", "Pipe Accessories", "Sprinklers",
                        "Structural Columns", "Structural Beam Systems", "Structural Framing"
                    };
                    // Group 1 is drawn from the context's base files when that set is non-empty;
                    // otherwise, like group 2, it uses the test's AvailableFiles.
                    var files = context?.BaseFiles is { Count: > 0 }
                        ? context.BaseFiles
                        : new HashSet<string>(instance.SelectedTest.AvailableFiles);

                    var availableCategories = new HashSet<string>(instance.SelectedTest.AvailableFiles);

                    foreach (var fileName in files)
                    {
                        InputOutput.Log("fileName: " + fileName);
                        InputOutput.Log("FileCategories: " + instance.FileCategories.Count.ToString());
                        // A file with no entry in FileCategories gets an empty set, so it still
                        // appears in the list with no subcategories.
                        var categoriesInFile = instance.FileCategories.ContainsKey(fileName) ? instance.FileCategories[fileName] : new HashSet<string>();

                        foreach (var category in categoriesInFile)
                        {
                            // Every category in a group-1 file is collected, including categories
                            // outside the master list, because this set feeds the category
                            // selector rather than the checkboxes.
                            allCategories.Add(category);
                        }

                        // Subcategories follow the master list's order and include only master
                        // names present in the file. For example, a file containing {"Walls",
                        // "Pipes", "Ducts"} yields Ducts then Pipes, and "Walls" gets no checkbox.
                        // groupNos tags each checkbox with the group it belongs to.
                        var subcategories = masterCategories.Where(name => categoriesInFile.Contains(name))
                                          .Select(name => new SubCategory { Name = name, ParentFile = fileName, groupNos = 1 });
                        var fileCategory = new FileCategory
                        {
                            FileName = fileName,
                            SubCategories = new ObservableCollection<SubCategory>(subcategories)
                        };
                        instance?.FinalFileCategories1.Add(fileCategory);
                    }

                    // another group 
                    foreach (var fileName in availableCategories)
                    {

                        // Group 2 repeats the group-1 construction over AvailableFiles, except
                        // that its categories are not added to the category selector's list.
                        var categoriesInFile = instance.FileCategories.ContainsKey(fileName) ? instance.FileCategories[fileName] : new HashSet<string>();

                        var subcategories = masterCategories.Where(name => categoriesInFile.Contains(name))
                                                  .Select(name => new SubCategory { Name = name, ParentFile = fileName, groupNos = 2 });
                        var fileCategory = new FileCategory
                        {
                            FileName = fileName,
                            SubCategories = new ObservableCollection<SubCategory>(subcategories)
                        };
                        instance?.FinalFileCategories2.Add(fileCategory);
                    }

                    instance.AllCategories = allCategories;
                    InputOutput.Log($"AllCategories count: {allCategories.Count}");

                    if (instance.CategorySelectionControl != null)
                    {
                        // The hosted selector is refreshed with the group-1 category names; if the
                        // selector is missing, only AllCategories is updated.
                        instance.CategorySelectionControl.RefreshWithCategories(allCategories);
                    }
                }
                catch (System.Exception ex)
                {
                    InputOutput.Log("Error in TestSettings: " + ex.Message);
                }
            }
        }
        #endregion

        #region Clash list
        /// <summary>
        /// Clash pairs keyed by their two element keys, with a numeric value per pair.
        /// RunTest_Click reads this map but never writes it.
        /// </summary>
        public Dictionary<(string, string), double> AllClashList
        {
            get => (Dictionary<(string, string), double>)GetValue(AllClashListProperty);
            set => SetValue(AllClashListProperty, value);
        }

        public static readonly DependencyProperty AllClashListProperty =
            DependencyProperty.Register(
                nameof(AllClashList),
                typeof(Dictionary<(string, string), double>),
                typeof(TestSettings),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAllClashListChanged, null, true));

        private static void OnAllClashListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TestSettings control)
            {
                control.OnPropertyChanged(nameof(AllClashList));
            }
        }

        /// <summary>
        /// Raised for AllClashList, BelongsToFile, both FinalFileCategories lists and AllCategories
        /// whenever they are reassigned.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion

        #region Belongs to file
        /// <summary>
        /// Maps each element key to the name of the file that contains it. Every element in
        /// AllClashList must have an entry here, because RunTest_Click indexes it directly and a
        /// missing key ends the run in the catch block.
        /// </summary>
        public Dictionary<string, string> BelongsToFile
        {
            get => (Dictionary<string, string>)GetValue(BelongsToFileProperty);
            set => SetValue(BelongsToFileProperty, value);
        }

        public static readonly DependencyProperty BelongsToFileProperty =
            DependencyProperty.Register(
                nameof(BelongsToFile),
                typeof(Dictionary<string, string>),
                typeof(TestSettings),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnBelongsToFileChanged, null, true));

        private static void OnBelongsToFileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var instance = d as TestSettings;
            if (d is TestSettings control)
            {
                control.OnPropertyChanged(nameof(BelongsToFile));
            }

            if (instance == null) return;
            // A change to the file map also re-announces AllClashList, so anything bound to the
            // clash list re-evaluates against the new file assignments.
            instance.OnPropertyChanged(nameof(AllClashList));
        }
        #endregion
        /// <summary>
        /// One row of a group's file list: a file name, its master-ordered subcategory checkboxes
        /// and an expander state that raises change notification.
        /// </summary>
        public class FileCategory : INotifyPropertyChanged
        {
            private bool _isExpanded;

            public string FileName { get; set; }
            public ObservableCollection<SubCategory> SubCategories { get; set; }
            public bool IsExpaned {
                get => _isExpanded;
                set
                {
                    _isExpanded = value;
                    OnPropertyChanged(nameof(IsExpaned));
                }
            }

            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }
        /// <summary>
        /// One subcategory checkbox. ParentFile and groupNos (1 or 2) let the toggle handler find
        /// the owning file and the filter group to update.
        /// </summary>
        public class SubCategory : INotifyPropertyChanged
        {
            public string Name { get; set; }
            public bool _isSelected;
            public bool IsSelected
            {
                get => _isSelected;
                set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
            }

            public string ParentFile { get; set; }
            public int groupNos { get; set; }
            public event PropertyChangedEventHandler PropertyChanged;
            protected void OnPropertyChanged(string name)
            {
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// A plain record of the choice for one file; it has no change notification, so the UI does
        /// not observe edits to it.
        /// </summary>
        public class SelectedThingsFinally
        {
            public string FileName { get; set; }
            public ObservableCollection<string> SelectedSubCategories { get; set; } = new ObservableCollection<string>();
        }

        /// <summary>
        /// Replacing the collection raises PropertyChanged; mutating it in place relies on
        /// ObservableCollection's own notifications.
        /// </summary>
        public ObservableCollection<FileCategory> FinalFileCategories1
        {
            get => _finalFileCategories1;
            set
            {
                _finalFileCategories1 = value;
                OnPropertyChanged(nameof(FinalFileCategories1));
            }
        }
        public ObservableCollection<FileCategory> FinalFileCategories2
        {
            get => _finalFileCategories2;
            set
            {
                _finalFileCategories2 = value;
                OnPropertyChanged(nameof(FinalFileCategories2));
            }
        }




        public HashSet<string> AllCategories
        {
            get => _allCategories;
            set { _allCategories = value; OnPropertyChanged(nameof(AllCategories)); }
        }

        /// <summary>
        /// Checking a subcategory also selects its parent file in the list box, then appends the
        /// name to that file's filter entry, or creates the entry. Unchecking removes the name from
        /// the first matching entry but leaves the file selected. When the last name is removed,
        /// the empty list makes CheckValid accept every category from that file. Errors are logged
        /// and rethrown, unlike the other handlers.
        /// </summary>
        private void SubCategoryCheckBox_Toggle(object sender, RoutedEventArgs e)
        {
            try
            {
                if (sender is CheckBox checkbox && checkbox.DataContext is SubCategory sub)
                {
                    var parentFile = sub.ParentFile;
                    var isChecked = sub.IsSelected;
                    InputOutput.Log("Subgrp: " + sub.groupNos.ToString());

                    // The nearest enclosing ListBox in the visual tree is the group's file list,
                    // whose SelectedItems holds FileCategory rows.
                    var parentListBox = FindParentListBox(checkbox); // Helper method below

                    // if checked, make them selected on listbox
                    if (isChecked)
                    {
                        if (sub.groupNos == 1)
                        {
                            var matchingFile1 = FinalFileCategories1.FirstOrDefault(f => f.FileName == parentFile);
                            // The Contains check stops the same file from being added to the list
                            // box selection twice.
                            if (matchingFile1 != null && !parentListBox.SelectedItems.Contains(matchingFile1))
                            {
                                parentListBox.SelectedItems.Add(matchingFile1);
                                InputOutput.Log("Auto-selected parent file in Group1: " + parentFile);
                            }


                            // Now update the selected sub-category list
                            bool found = false;
                            // Only the first entry with a matching file name receives the new
                            // subcategory.
                            foreach (var item in FilterGroup1)
                            {
                                if (item.FileName == parentFile)
                                {
                                    InputOutput.Log("Found parent");
                                    item.SelectedSubCategories.Add(sub.Name);
                                    found = true;
                                    break;

                                }
                            }

                            if (!found)
                            {
                                InputOutput.Log("Parent not found in Group1");

                                InputOutput.Log("cnt of FilterGroup1: " + FilterGroup1.Count.ToString());
                                FilterGroup1.Add(new SelectedThingsFinally
                                {
                                    FileName = parentFile,
                                    SelectedSubCategories = new ObservableCollection<string> { sub.Name }
                                });
                                InputOutput.Log("cnt of FilterGroup1 after adding: " + FilterGroup1.Count.ToString());
                            }

                        }
                        else if (sub.groupNos == 2)
                        {
                            InputOutput.Log("SubCategoryCheckBox_Toggle: Group2");
                            var matchingFile2 = FinalFileCategories2.FirstOrDefault(f => f.FileName == parentFile);
                            if (matchingFile2 != null && !parentListBox.SelectedItems.Contains(matchingFile2))
                            {
                                parentListBox.SelectedItems.Add(matchingFile2);
                                InputOutput.Log("Auto-selected parent file in Group2: " + parentFile);
                            }

                            bool found = false;
                            foreach (var item in FilterGroup2)
                            {
                                if (item.FileName == parentFile)
                                {
                                    InputOutput.Log("Parent found in Group2");
                                    item.SelectedSubCategories.Add(sub.Name);
                                    found = true;
                                    break;
                                }
                            }
                            
                            if (!found)
                            {
                                InputOutput.Log("Parent not found in Group2");

                                InputOutput.Log("cnt of FilterGroup2: " + FilterGroup2.Count.ToString());
                                FilterGroup2.Add(new SelectedThingsFinally
                                {
                                    FileName = parentFile,
                                    SelectedSubCategories = new ObservableCollection<string> { sub.Name }
                                });
                                InputOutput.Log("cnt of FilterGroup2 after adding: " + FilterGroup2.Count.ToString());
                            }

                        }
                    }
                    else
                    {
                        if (sub.groupNos == 1)
                        {
                            InputOutput.Log("Deslection in grp1");
                            var count = FilterGroup1.Count;
                            // Only the first matching entry is searched, and List.Remove does
                            // nothing if the name is absent.
                            for (var i = 0; i < count; i++)
                            {
                                if (FilterGroup1[i].FileName == parentFile)
                                {
                                    FilterGroup1[i].SelectedSubCategories.Remove(sub.Name);
                                    break;
                                }
                            }
                           
                        }
                        else if (sub.groupNos == 2)
                        {
                            var count2 = FilterGroup2.Count;
                            for (var i = 0; i < count2; i++)
                            {
                                if (FilterGroup2[i].FileName == parentFile)
                                {
                                    FilterGroup2[i].SelectedSubCategories.Remove(sub.Name);
                                    break;
                                }
                            }
                           
                        }
                    }
                }

                // Runs after both check and uncheck, so the applied filter on the test reflects
                // the new state.
                RefreshAppliedClashFilter();
            }
            catch (System.Exception ex)
            {
                InputOutput.Log("SubCategoryCheckBox_Toggle: Error: " + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Walks visual parents from the given element upward and returns the first ListBox, which
        /// may be the element itself; returns null at the root.
        /// </summary>
        private ListBox FindParentListBox(DependencyObject child)
        {
            while (child != null)
            {
                if (child is ListBox listBox)
                    return listBox;

                child = VisualTreeHelper.GetParent(child);
            }
            return null;
        }
        /// <summary>
        /// Rebuilds the whole filter group from scratch for the list box named by its Tag ("Group1"
        /// or "Group2"). Each selected file gets an entry listing the subcategories whose
        /// IsSelected flag is set, so files dropped from the selection disappear from the group. A
        /// list box with any other tag changes no group, but the applied filter is still refreshed.
        /// </summary>
        private void ListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            InputOutput.Log("CALLED ListboxSelectionChanged");
            try
            {
                if (SelectedTest == null) return;
                var listBox = sender as ListBox;
                if (listBox?.Tag == null || SelectedTest == null) return;

                // Cast fails for any item that is not a FileCategory; the exception is logged and
                // swallowed by the catch below.
                var selectedFiles = listBox.SelectedItems.Cast<FileCategory>().ToList();
                if ((listBox.Tag).ToString() == "Group1")
                {

                    FilterGroup1.Clear();
                    foreach (var file in selectedFiles)
                    {
                        var selectedSubs = file.SubCategories
                            .Where(sub => sub.IsSelected)
                            .Select(sub => sub.Name).ToList();

                        FilterGroup1.Add(new SelectedThingsFinally
                        {
                            FileName = file.FileName,
                            SelectedSubCategories = new ObservableCollection<string>(selectedSubs)
                        });
                    }
                    InputOutput.Log("Selected Files in Group1:" + FilterGroup1.Count.ToString());

                }
                else if ((listBox.Tag).ToString() == "Group2")
                {

                    FilterGroup2.Clear();
                    foreach (var file in selectedFiles)
                    {
                        var selectedSubs2 = file.SubCategories
                            .Where(sub => sub.IsSelected)
                            .Select(sub => sub.Name).ToList();
                        FilterGroup2.Add(new SelectedThingsFinally
                        {
                            FileName = file.FileName,
                            SelectedSubCategories = new ObservableCollection<string>(selectedSubs2)
                        });

                        InputOutput.Log("Selected Files in Group2:" + file.FileName);
                        InputOutput.Log("Selected Subs in Group2:" + selectedSubs2.Count.ToString());

                    }
                }

                RefreshAppliedClashFilter();
            }
            catch (System.Exception ex)
            {
                InputOutput.Log("ListBox_SelectionChanged: Error: " + ex.Message);
            }

        }
        /// <summary>
        /// Returns true when file1 has an entry in group 1 that accepts ele1's category and file2
        /// has an entry in group 2 that accepts ele2's category. An entry with no subcategories
        /// accepts any element. Example: group1 = [{F1, [Pipes]}] and group2 = [{F2, []}], with
        /// ele1 a pipe in F1 and ele2 anything in F2, gives true. ElementCategory must hold ele1 or
        /// ele2 whenever the matching entry lists subcategories, because the indexer is used there.
        /// </summary>
        public bool CheckValid(string ele1, string ele2, string file1, string file2, List<SelectedThingsFinally> selectedFiles1, List<SelectedThingsFinally> selectedFiles2)
        {
            if (selectedFiles1 == null || selectedFiles2 == null)
            {
                return false;
            }
            bool valid1 = false;
            bool valid2 = false;
            foreach (var item in selectedFiles1)
            {
                if (file1 == item.FileName)
                {
                    // subcategory isnt selected either by intentional or by user then we should add all
                    if (item.SelectedSubCategories.Count == 0)
                    {
                        valid1 = true;
                    }
                    else if (item.SelectedSubCategories.Contains(ElementCategory[ele1]))
                    {
                        valid1 = true;
                    }
                }
            }
            foreach (var item in selectedFiles2)
            {
                if (file2 == item.FileName)
                {
                    if (item.SelectedSubCategories.Count == 0)
                    {
                        valid2 = true;
                    }
                    else if (item.SelectedSubCategories.Contains(ElementCategory[ele2]))
                    {
                        valid2 = true;
                    }
                }
            }
            if (valid1 && valid2) { return true; }
            return false;
        }
        /// <summary>
        /// Filters the loaded clash map down to pairs linking group 1 to group 2, tags each pair as
        /// verified or active, and publishes the table and counts on SelectedTest. The wait cursor
        /// set before the try is always cleared in finally, including on the early return when no
        /// clash data is loaded.
        /// </summary>
        private void RunTest_Click(object sender, RoutedEventArgs e)
        {
            {
                // Check for empty selections
                if (SelectedTest == null)
                {
                    InputOutput.Log("SelectedTest is null");
                    return;
                }

                // Both groups need at least one selected file; otherwise the user is prompted and
                // nothing is built.
                if (FilterGroup1.Count == 0 || FilterGroup2.Count == 0)
                {
                    InputOutput.Log("FilterGroup1.Count: " + FilterGroup1.Count.ToString());

                    InputOutput.Log("FilterGroup2.Count: " + FilterGroup2.Count.ToString());

                    MessageBox.Show("Please select files for both selections.");
                    return;
                }

                // Apply category filter if both category listboxes have selections
                var selectedCategoriesA = CategorySelectionControl?.SelectedCategoriesA ?? new HashSet<string>();
                var selectedCategoriesB = CategorySelectionControl?.SelectedCategoriesB ?? new HashSet<string>();
                bool useCategoryFilter = selectedCategoriesA.Count > 0 && selectedCategoriesB.Count > 0;

                // The applied filter is rebuilt here as well, so the test carries the filter that
                // matches the run even without a prior selection event.
                SelectedTest.AppliedClashFilter = BuildAppliedClashFilter(FilterGroup1, FilterGroup2, selectedCategoriesA, selectedCategoriesB, useCategoryFilter);

                InputOutput.Log($"CategoryFilter enabled: {useCategoryFilter}, CategoriesA: {selectedCategoriesA.Count}, CategoriesB: {selectedCategoriesB.Count}");

                InputOutput.Log("TILL HERE2");
                Mouse.OverrideCursor = Cursors.Wait;
                
                InputOutput.Log("TILL HERExxx");
                try
                {
                    if (AllClashList == null)
                    {
                        InputOutput.Log("Returned");
                        // No clash data loaded in SelectTestControl.
                        return;
                    }

                    InputOutput.Log("TILL HERE3");
                    if (BelongsToFile == null)
                    {
                        InputOutput.Log("BELONGS TO FILE NULL");
                    }

                    if (VerifiedClashesList == null)
                    {
                        InputOutput.Log("VERIFIEDCLASHLIST IS NULL");
                    }

                    // Building the clash list for the test and updating the counts
                    Dictionary<(string, string), (double, bool)> clashList = new Dictionary<(string, string), (double, bool)>();
                    int activeClashes = 0;
                       
                    int approvedClashes = 0;

                    // Each pair is tried first as given (Item1 in group 1, Item2 in group 2) and
                    // then swapped. For example, a pair (a, b) where a is in a group-2 file and b
                    // in a group-1 file fails the first check and passes after the swap. Either
                    // way it is stored under the original pair.Key.
                    foreach (var pair in AllClashList)
                    { 
                        var ele1 = pair.Key.Item1;
                        var ele2 = pair.Key.Item2;

                        // The file lookups throw for any element missing from BelongsToFile; the
                        // catch below logs the error and the test is left unchanged.
                        var file1 = BelongsToFile[ele1];
                        var file2 = BelongsToFile[ele2];

                        var keyThisWay = (ele1, ele2);      
                        var keyOtherWay = (ele2, ele1);

                        bool isVerified = false;

                        // Determine if this clash pair is in the verified set.
                        if (VerifiedClashesList.Contains(keyThisWay) || VerifiedClashesList.Contains(keyOtherWay))
                        {
                            isVerified = true;
                        }

                        // Checking if one is in file1 and the other is in file2
                        if (CheckValid(ele1, ele2, file1, file2, FilterGroup1, FilterGroup2))
                        {
                            // With both category sets chosen, the element matched to group 1 must
                            // have a category in set A and the other a category in set B. An
                            // element with no category entry maps to "" and passes only if "" is
                            // in the set. A rejected pair is skipped entirely and never counted.
                            if (useCategoryFilter)
                            {
                                var elementACategory = ElementCategory.ContainsKey(ele1) ? ElementCategory[ele1] : "";
                                var elementBCategory = ElementCategory.ContainsKey(ele2) ? ElementCategory[ele2] : "";
                                if (!selectedCategoriesA.Contains(elementACategory) || !selectedCategoriesB.Contains(elementBCategory))
                                    continue;
                            }
                            // A verified pair increments the approved count and any other pair the
                            // active count, so approved plus active equals the number of kept
                            // pairs.
                            if (isVerified) { approvedClashes++; }
                            else { activeClashes++; }
                            clashList[pair.Key] = (pair.Value, isVerified);
                            // This log line indexes Conversion and ElementCategory directly, so
                            // both must contain the two elements of every pair kept in this
                            // orientation.
                            InputOutput.Log($"True Added clash: {Conversion[ele1]} - {Conversion[ele2]} with category: {ElementCategory[ele1]} - {ElementCategory[ele2]} & & file1: {file1} - file2: {file2}");
                        }
                        else
                        {
                            // Swaps both the elements and their files so that CheckValid tests the
                            // reverse orientation; the category check that follows then reads A
                            // and B in the swapped order.
                            string temp = ele1;
                            ele1 = ele2;
                            ele2 = temp;

                            string temp2 = file1;
                            file1 = file2;
                            file2 = temp2;

                            if (CheckValid(ele1, ele2, file1, file2, FilterGroup1, FilterGroup2))
                            {
                                if (useCategoryFilter)
                                {
                                    var elementACategory = ElementCategory.ContainsKey(ele1) ? ElementCategory[ele1] : "";
                                    var elementBCategory = ElementCategory.ContainsKey(ele2) ? ElementCategory[ele2] : "";
                                    if (!selectedCategoriesA.Contains(elementACategory) || !selectedCategoriesB.Contains(elementBCategory))
                                        continue;
                                }
                                if (isVerified) { approvedClashes++; }
                                else { activeClashes++; }
                                clashList[pair.Key] = (pair.Value, isVerified);
                            }
                        }
                    }

                    InputOutput.Log("TILL HERE100");
                    // The table is built from the filtered pairs together with the test's
                    // tolerance and the Conversion map.
                    TestClashTable preparedTable = new TestClashTable(clashList, SelectedTest.Tolerance, Conversion);

                    // Called from a click handler on the UI thread, Invoke runs the delegate
                    // immediately, so the table is assigned before the count below is read.
                    Dispatcher.Invoke(() =>
                    {
                        InputOutput.Log("Dispatcher invoked");
                        SelectedTest.TestClashTable = preparedTable;
                    }); 
                    
                    // The total is read back from the table's ClashList rather than from
                    // clashList.
                    int totalcount = SelectedTest.TestClashTable.ClashList.Count; 
                    SelectedTest.TotalClashCount = totalcount;
                    SelectedTest.ActiveClashCount = activeClashes;
                    SelectedTest.ApprovedClashCount = approvedClashes;

                    InputOutput.Log($"activeClashes: {approvedClashes}");
                    InputOutput.Log($"totalClasehs: {totalcount}");
                }
                catch (System.Exception ex)
                {
                    InputOutput.Log("TestSettings: RunTest_Click: Error: " + ex.Message);
                }
                finally
                {
                    Mouse.OverrideCursor = null;
                    InputOutput.Log("TestSettings: RunTest_Click: Done");
                }
            }
        }

        /// <summary>
        /// Packs both groups into a CymevioAppliedClashFilter. The category sets are passed only
        /// when useCategoryFilter is true; otherwise each group is built with a null filter and
        /// keeps just its ticked subcategories.
        /// </summary>
        private static CymevioAppliedClashFilter BuildAppliedClashFilter(
            IEnumerable<SelectedThingsFinally> group1,
            IEnumerable<SelectedThingsFinally> group2,
            HashSet<string> selectedCategoriesA,
            HashSet<string> selectedCategoriesB,
            bool useCategoryFilter)
        {
            return new CymevioAppliedClashFilter(
                BuildAppliedGroupSelections(group1, useCategoryFilter ? selectedCategoriesA : null),
                BuildAppliedGroupSelections(group2, useCategoryFilter ? selectedCategoriesB : null));
        }

        /// <summary>
        /// Lazily yields one selection per usable entry, skipping null entries and blank file
        /// names, and drops blank subcategory names. Empty ticked list with filter {Pipes, Ducts}
        /// gives {Pipes, Ducts} and a restriction. Ticked [Pipes, Walls] with filter {Pipes} gives
        /// {Pipes}. Ticked [Pipes] with no filter gives {Pipes} and a restriction. Empty ticked
        /// list with no filter gives an empty set and no restriction.
        /// </summary>
        private static IEnumerable<CymevioFileCategorySelection> BuildAppliedGroupSelections(
            IEnumerable<SelectedThingsFinally> group,
            HashSet<string> categoryFilter)
        {
            foreach (var item in group ?? Enumerable.Empty<SelectedThingsFinally>())
            {
                if (item == null || string.IsNullOrWhiteSpace(item.FileName)) continue;

                var selectedSubCategories = item.SelectedSubCategories?
                    .Where(category => !string.IsNullOrWhiteSpace(category))
                    .ToList() ?? new List<string>();

                IEnumerable<string> filteredSubCategories = selectedSubCategories;
                // An empty filter set behaves like null, so a category filter applies only when it
                // contains at least one name.
                if (categoryFilter is { Count: > 0 })
                {
                    filteredSubCategories = selectedSubCategories.Count == 0
                        ? categoryFilter
                        : selectedSubCategories.Where(category => categoryFilter.Contains(category));
                }

                yield return new CymevioFileCategorySelection
                {
                    FileName = item.FileName,
                    HasCategoryRestriction = selectedSubCategories.Count > 0 || (categoryFilter is { Count: > 0 }),
                    SelectedSubCategories = new HashSet<string>(filteredSubCategories, StringComparer.OrdinalIgnoreCase)
                };
            }
        }
        #region Screen responsiveness
        /// <summary>
        /// Marking the request handled stops a list box's bring-into-view request from bubbling to
        /// the enclosing scroll viewers, so selecting an item does not scroll the page.
        /// </summary>
        private void ListBox_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Hands the wheel to the next outer ScrollViewer once this one cannot scroll further in
        /// that direction or has nothing to scroll. For example, with VerticalOffset 0 and Delta
        /// 120 (scrolling up), the event is marked handled and a copy is raised on the outer
        /// viewer. In the middle of its range, the inner viewer scrolls normally.
        /// </summary>
        private void TestSettingsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (!(sender is ScrollViewer scrollViewer))
                return;

            bool scrollingUp = e.Delta > 0;
            bool atTop = scrollViewer.VerticalOffset <= 0;
            // ScrollableHeight is the largest valid VerticalOffset, so the viewer is at the bottom
            // when the offset reaches it.
            bool atBottom = scrollViewer.VerticalOffset >= scrollViewer.ScrollableHeight;

            // only LET THE PARENT HANDLE when the inner reached its limit  in that scroll
            // direction, or has nothing more to scroll.
            if (!((scrollingUp && atTop) || (!scrollingUp && atBottom) || scrollViewer.ScrollableHeight <= 0))
                return;

            var outerScrollViewer = FindAncestorScrollViewer(scrollViewer);
            if (outerScrollViewer == null)
                return;

            // Custom handling for scrolling parent (which was marked as handled anyway)
            e.Handled = true;
            var forwardedEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = MouseWheelEvent,
                Source = sender
            };
            outerScrollViewer.RaiseEvent(forwardedEvent);
        }

        /// <summary>
        /// Swallows bring-into-view requests whose original source sits inside a button, text box,
        /// checkbox, combo box, selector or expander. Requests from other elements pass through
        /// unchanged.
        /// </summary>
        private void TestSettingsScrollViewer_RequestBringIntoView(object sender, RequestBringIntoViewEventArgs e)
        {
            // OriginalSource can be a content element such as a text run, which is why the
            // ancestor search below also follows logical parents.
            if (!(e.OriginalSource is DependencyObject origin))
                return;

            // Bring-into-view requests raised by interactive children (buttons, checkboxes,
            // text boxes, comboboxes, selectors, expanders) are swallowed here.
            bool userInteracted =
                FindAncestor<ButtonBase>(origin) != null ||
                FindAncestor<TextBoxBase>(origin) != null ||
                FindAncestor<CheckBox>(origin) != null ||
                FindAncestor<ComboBox>(origin) != null ||
                FindAncestor<Selector>(origin) != null ||              // ListBox, ComboBox, TabControl
                FindAncestor<Expander>(origin) != null;

            if (userInteracted)
                e.Handled = true;
        }

        /// <summary>
        /// Returns the first element of type T, starting with the element itself. It follows visual
        /// parents while the element is a Visual or Visual3D and falls back to the logical parent
        /// otherwise, since VisualTreeHelper only accepts visual types. Returns null when neither
        /// parent exists.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject start) where T : DependencyObject
        {
            DependencyObject current = start;
            while (current != null)
            {
                if (current is T typed)
                    return typed;

                DependencyObject parent = current is Visual || current is System.Windows.Media.Media3D.Visual3D
                    ? VisualTreeHelper.GetParent(current)
                    : null;
                if (parent != null)
                {
                    current = parent;
                    continue;
                }
                if (current is FrameworkElement fe)
                    current = LogicalTreeHelper.GetParent(fe);
                else if (current is FrameworkContentElement fce)
                    current = LogicalTreeHelper.GetParent(fce);
                else
                    break;
            }
            return null;
        }

        /// <summary>
        /// Starts from the parent, so a ScrollViewer passed in never finds itself and the result is
        /// always an outer viewer. It walks visual parents, switches to the logical parent when the
        /// visual chain ends, and returns null at the root.
        /// </summary>
        private static ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            DependencyObject current = start;
            while (current != null)
            {
                DependencyObject parent = VisualTreeHelper.GetParent(current);
                if (parent is ScrollViewer parentScrollViewer)
                    return parentScrollViewer;

                if (parent != null)
                {
                    current = parent;
                    continue;
                }

                if (current is FrameworkElement frameworkElement)
                {
                    var logicalParent = LogicalTreeHelper.GetParent(frameworkElement);
                    if (logicalParent is ScrollViewer logicalParentScrollViewer)
                        return logicalParentScrollViewer;
                    current = logicalParent;
                    continue;
                }

                if (current is FrameworkContentElement frameworkContentElement)
                {
                    var logicalParent = LogicalTreeHelper.GetParent(frameworkContentElement);
                    if (logicalParent is ScrollViewer logicalParentScrollViewer)
                        return logicalParentScrollViewer;
                    current = logicalParent;
                    continue;
                }

                break;
            }

            return null;
        }

        #endregion
    }
}
