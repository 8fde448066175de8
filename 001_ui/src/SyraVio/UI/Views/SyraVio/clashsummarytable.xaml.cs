/*
 * Shows a list of tests in a summary grid and pushes the user's pick back to the owning view.
 * TestsDisplayed and SelectedTest are two-way dependency properties fed by the host, and each time
 * TestsDisplayed is replaced its items are copied into SummaryItems, the collection exposed for
 * display. A double click moves a test to the front and recopies. A selection change sets
 * SelectedTest and also the resolved parent's SelectedTestItem.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using Run;
using System.Windows.Input;

namespace SyraVio.UI.Views.SyraVio
{
    public partial class ClashSummaryTable : UserControl, INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// One instance is kept and refilled in place, so anything bound to it stays attached;
        /// replacing it through the setter raises PropertyChanged instead.
        /// </summary>
        private ObservableCollection<TestItem> _summaryItems = new();
        public ClashSummaryTable()
        {
            InitializeComponent();

        }
        public ObservableCollection<TestItem> SummaryItems
        {
            get => _summaryItems;
            set
            {
                _summaryItems = value;
                OnPropertyChanged(nameof(SummaryItems));
            }
        }

  

        /// <summary>
        /// Two-way by default, so a replaced collection is also written back to the bound source;
        /// the callback is what starts the copy into SummaryItems.
        /// </summary>
        public static readonly DependencyProperty TestsDisplayedProperty =
    DependencyProperty.Register(
        nameof(TestsDisplayed),
        typeof(ObservableCollection<TestItem>),
        typeof(ClashSummaryTable),
        new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnTestsDisplayedChanged
        )
    );



        public static readonly DependencyProperty SelectedTestProperty =
    DependencyProperty.Register(
        nameof(SelectedTest),
        typeof(TestItem),
        typeof(ClashSummaryTable),
        new FrameworkPropertyMetadata(
            null,
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            OnSelectedTestChanged
        )
    );

        public static void OnSelectedTestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ClashSummaryTable table)
            {
                table.OnPropertyChanged(nameof(SelectedTest));
            }
        }

        public ObservableCollection<TestItem> TestsDisplayed
        {
            get => (ObservableCollection<TestItem>)GetValue(TestsDisplayedProperty);
            set => SetValue(TestsDisplayedProperty, value);
        }

        public TestItem SelectedTest
        {
            get => (TestItem)GetValue(SelectedTestProperty);
            set => SetValue(SelectedTestProperty, value);
        }


        /// <summary>
        /// Rebuilds SummaryItems in the order of TestsDisplayed; a null TestsDisplayed throws
        /// inside the loop, which is logged and leaves SummaryItems already cleared.
        /// </summary>
        public void UpdateSummaryItems()
        {

            try
            {
                SummaryItems.Clear();
                foreach (var test in TestsDisplayed)
                {
                    SummaryItems.Add(test);
                }

                InputOutput.Log($"SummaryItems count:{SummaryItems.Count} ");
            }
            catch (Exception e)
            {
                InputOutput.Log($"ClashSummaryTable: UpdateSummaryItems: Error: {e.Message}");
                return;
            }
        }

        private static void OnTestsDisplayedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ClashSummaryTable table)
            {
                table.OnPropertyChanged(nameof(TestsDisplayed));

                InputOutput.Log($"ClashSummaryTable: TestsDisplayedCnt: {table?.TestsDisplayed?.Count}");
                table.UpdateSummaryItems();
            }
        }

        private void SummaryGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
          


            InputOutput.Log("SummaryGrid_MouseDoubleClick");

            if (!(sender is DataGrid grid)) return;

            var selectedItem = grid?.SelectedItem as TestItem;
            if (selectedItem != null)
            {
                InputOutput.Log("Selected Test: " + selectedItem?.Name);

                // Remove and reinsert to top
                TestsDisplayed.Remove(selectedItem);
                // Changing the existing collection in place does not fire OnTestsDisplayedChanged,
                // so the copy into SummaryItems is run by hand below; for example tests A, B, C
                // with C double-clicked become C, A, B.
                TestsDisplayed.Insert(0, selectedItem);

                UpdateSummaryItems();
            }
        }

        private void SummaryGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {


            if (!(sender is DataGrid grid)) return;

            var selectedTest = grid?.SelectedItem as TestItem;
            if (selectedTest != null)
            {
                // ✅ Update SelectedTest so it propagates to CYMEVIO.SelectedTestItem

                SelectedTest = selectedTest;
                // The parent is set directly as well as through the binding; when the resolver
                // finds none, only SelectedTest changes.
                CYMEVIO? parentCymeVio = CymevioContextResolver.Resolve(this);
                if (parentCymeVio != null)
                    parentCymeVio.SelectedTestItem = selectedTest;

            }
        }
    }
}
