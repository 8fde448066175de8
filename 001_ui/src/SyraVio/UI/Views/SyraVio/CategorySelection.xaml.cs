/*
 * A WPF user control that shows two independent checkbox lists, A and B, built from the same
 * category names. Each list has an observable collection of CategoryItem rows and a set of
 * selected names. Setting AllCategories, or calling PopulateCategoryItems directly, rebuilds both
 * lists from scratch and pre-checks names found in a fixed default set. A checkbox click updates
 * only its own list's set and raises FilterSelectionChanged so listeners can read
 * SelectedCategoriesA or SelectedCategoriesB.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace SyraVio.UI.Views.SyraVio
{
    /// <summary>
    /// One checkable row. It raises change notification so a checkbox bound to IsSelected also
    /// updates when the value is set in code.
    /// </summary>
    public class CategoryItem : INotifyPropertyChanged
    {
        private bool _isSelected;

        public string Name { get; set; }

        public bool IsSelected 
        { 
            get { return _isSelected; }
            set 
            { 
                // Notification is raised on every set, even when the value is unchanged.
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }

    public partial class CategorySelection : UserControl, INotifyPropertyChanged
    {
        /// <summary>
        /// Lists A and B hold separate CategoryItem objects for the same name, so checking a row in
        /// one list never changes the other.
        /// </summary>
        private ObservableCollection<CategoryItem> _categoryItemsA = new ObservableCollection<CategoryItem>();
        private ObservableCollection<CategoryItem> _categoryItemsB = new ObservableCollection<CategoryItem>();
        /// <summary>
        /// Holds the names currently checked in list A. Being a set, adding a name twice has no
        /// effect, and removing an absent name does nothing.
        /// </summary>
        private HashSet<string> _selectedCategoriesA = new HashSet<string>();
        private HashSet<string> _selectedCategoriesB = new HashSet<string>();

        public CategorySelection()
        {
            InitializeComponent();
            // The control is its own DataContext, so its XAML binds straight to these properties.
            DataContext = this;
        }

        public ObservableCollection<CategoryItem> CategoryItemsA
        {
            get => _categoryItemsA;
            set
            {
                _categoryItemsA = value;
                OnPropertyChanged(nameof(CategoryItemsA));
            }
        }

        public ObservableCollection<CategoryItem> CategoryItemsB
        {
            get => _categoryItemsB;
            set
            {
                _categoryItemsB = value;
                OnPropertyChanged(nameof(CategoryItemsB));
            }
        }

        /// <summary>
        /// Replacing the set swaps the reference. Later clicks and repopulation then act on the new
        /// set, not the old one.
        /// </summary>
        public HashSet<string> SelectedCategoriesA
        {
            get => _selectedCategoriesA;
            set
            {
                _selectedCategoriesA = value;
                OnPropertyChanged(nameof(SelectedCategoriesA));
            }
        }

        public HashSet<string> SelectedCategoriesB
        {
            get => _selectedCategoriesB;
            set
            {
                _selectedCategoriesB = value;
                OnPropertyChanged(nameof(SelectedCategoriesB));
            }
        }

        public static readonly DependencyProperty AllCategoriesProperty = 
            DependencyProperty.Register("AllCategories", typeof(HashSet<string>), typeof(CategorySelection), 
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAllCategoriesChanged, null, true));

        public HashSet<string> AllCategories
        {
            get => (HashSet<string>)GetValue(AllCategoriesProperty);
            set => SetValue(AllCategoriesProperty, value);
        }

        /// <summary>
        /// A null value, or a value that is not a HashSet&lt;string&gt;, is ignored, and both lists
        /// keep their previous contents.
        /// </summary>
        private static void OnAllCategoriesChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CategorySelection control)
            {
                if (e.NewValue is HashSet<string> categories)
                {
                    control.PopulateCategoryItems(categories);
                }
            }
        }

        /// <summary>
        /// Matching uses the default string comparer, so a name is pre-checked only if it equals an
        /// entry exactly, including case.
        /// </summary>
        private static readonly HashSet<string> DefaultCategories = new HashSet<string>
        {
            "Air Terminals",
            "Cable Trays",
            "Cable Tray Fittings",
            "Columns",
            "Ducts",
            "Duct Fittings",
            "Duct Accessories",
            "Mechanical Equipment",
            "Pipes",
            "Pipe Fittings",
            "Pipe Accessories",
            "Sprinklers",
            "Structural Columns",
            "Structural Beam Systems",
            "Structural Framing"
        };

        /// <summary>
        /// Clearing all four collections first makes this a full rebuild. For input
        /// {"Pipes","Walls"}, each list gets two rows with Pipes checked and Walls unchecked, and
        /// both selected sets become {"Pipes"}.
        /// </summary>
        public void PopulateCategoryItems(HashSet<string> categories)
        {
            CategoryItemsA.Clear();
            CategoryItemsB.Clear();
            SelectedCategoriesA.Clear();
            SelectedCategoriesB.Clear();
            
            foreach (var category in categories)
            {
                bool isDefault = DefaultCategories.Contains(category);
                
                // Add to both lists
                CategoryItemsA.Add(new CategoryItem 
                { 
                    Name = category, 
                    IsSelected = isDefault 
                });
                CategoryItemsB.Add(new CategoryItem 
                { 
                    Name = category, 
                    IsSelected = isDefault 
                });
                
                if (isDefault)
                {
                    SelectedCategoriesA.Add(category);
                    SelectedCategoriesB.Add(category);
                }
            }
            
            // Only A's selected count is logged, but it always equals B's here because both are
            // filled the same way.
            Run.InputOutput.Log($"CategorySelection: Populated {categories.Count} categories, {SelectedCategoriesA.Count} pre-selected");
        }

        public void RefreshWithCategories(HashSet<string> categories)
        {
            // This does not assign AllCategories, so the dependency property keeps its old value
            // while the lists show the new names.
            PopulateCategoryItems(categories);
        }

        /// <summary>
        /// The event carries no data. Handlers must read the selected-name sets themselves.
        /// </summary>
        public event EventHandler FilterSelectionChanged;
        
        private void NotifyFilterSelectionChanged()
        {
            FilterSelectionChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// The handler reads the row's IsSelected rather than the checkbox state. It therefore
        /// relies on the row already holding the new check state when Click fires. A sender that is
        /// not a CheckBox, or has no CategoryItem as DataContext, is ignored without raising the
        /// event.
        /// </summary>
        private void CategoryCheckBox_ClickA(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                var item = checkBox.DataContext as CategoryItem;
                if (item != null)
                {
                    if (item.IsSelected)
                    {
                        SelectedCategoriesA.Add(item.Name);
                    }
                    else
                    {
                        SelectedCategoriesA.Remove(item.Name);
                    }
                    Run.InputOutput.Log($"CategorySelection A: {item.Name} is now {(item.IsSelected ? "selected" : "deselected")}. Total: {SelectedCategoriesA.Count}");
                    NotifyFilterSelectionChanged();
                }
            }
        }

        /// <summary>
        /// Mirrors the A handler, but touches only SelectedCategoriesB.
        /// </summary>
        private void CategoryCheckBox_ClickB(object sender, RoutedEventArgs e)
        {
            var checkBox = sender as CheckBox;
            if (checkBox != null)
            {
                var item = checkBox.DataContext as CategoryItem;
                if (item != null)
                {
                    if (item.IsSelected)
                    {
                        SelectedCategoriesB.Add(item.Name);
                    }
                    else
                    {
                        SelectedCategoriesB.Remove(item.Name);
                    }
                    Run.InputOutput.Log($"CategorySelection B: {item.Name} is now {(item.IsSelected ? "selected" : "deselected")}. Total: {SelectedCategoriesB.Count}");
                    NotifyFilterSelectionChanged();
                }
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
