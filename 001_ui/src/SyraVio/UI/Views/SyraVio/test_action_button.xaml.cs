/*
 * Provides buttons that add, reset and delete tests in a shared TestItem collection. The host
 * binds TestsDisplayed two-way. Adding and deleting build a new collection and set it with
 * SetCurrentValue, so the change callback runs and the new instance flows back through the
 * binding; reset instead refills the same instance. test_counter numbers new tests and Files
 * supplies each new test's file choices, so both should be set before a test is added.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Run;

namespace SyraVio.UI.Views.SyraVio
{
    public partial class TestActionButton : UserControl
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Two-way by default, so a new instance set from the click handlers is written back to the
        /// bound source; the callback only logs the new count.
        /// </summary>
        public static readonly DependencyProperty TestsDisplayedProperty =
      DependencyProperty.Register(
          nameof(TestsDisplayed),
          typeof(ObservableCollection<TestItem>),
          typeof(TestActionButton),
          new FrameworkPropertyMetadata(
              null,
              FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
              OnTestsDisplayedChanged
          )
      );

        private static void OnTestsDisplayedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TestActionButton table)
            {
                table.OnPropertyChanged(nameof(TestsDisplayed));

                InputOutput.Log($"testsDisplay changed");
                InputOutput.Log($"TesActionButton: cnt of TestsDisplayed is {table.TestsDisplayed?.Count}");


            }
        }

        /// <summary>
        /// Registered under the name test_counter to match its CLR property; the default of 0 makes
        /// the first added test Test1.
        /// </summary>
        public static readonly DependencyProperty TestCounterProperty =
    DependencyProperty.Register(
        nameof(test_counter),
        typeof(int),
        typeof(TestActionButton),
        new PropertyMetadata(0)
    );

        public static readonly DependencyProperty FilesProperty =
    DependencyProperty.Register(
        nameof(Files),
        typeof(HashSet<string>),
        typeof(TestActionButton),
        new PropertyMetadata(null)
    );

        public static readonly DependencyProperty SelectedTestProperty =
            DependencyProperty.Register(
                nameof(SelectedTest),
                typeof(TestItem),
                typeof(TestActionButton),
                new PropertyMetadata(null));

        private static void OnSelectedTestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TestActionButton table)
            {
                table.OnPropertyChanged(nameof(SelectedTest));
            }
        }

        public int test_counter
        {
            get => (int)GetValue(TestCounterProperty);
            set => SetValue(TestCounterProperty, value);
        }

        public HashSet<string> Files
        {
            get => (HashSet<string>)GetValue(FilesProperty);
            set => SetValue(FilesProperty, value);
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




        public TestActionButton()
        {
            InitializeComponent();
        }



        private void AddTest_Click(object sender, RoutedEventArgs e)
        {
            InputOutput.Log("PRESSED BUTTON");

            try
            {
                // Add new test
                InputOutput.Log("HERE");
                // A copy is built because setting the same instance again would not count as a
                // change and no callback would run; a null TestsDisplayed or Files throws here or
                // below, and the catch logs and rethrows it.
                var updatedList = new ObservableCollection<TestItem>(TestsDisplayed);
                // Incremented before naming, so with test_counter at 2 the new test is Test3.
                test_counter++;
                var newTest = new TestItem
                {
                    Name = "Test" + test_counter.ToString(),
                    AvailableFiles = new ObservableCollection<string>(Files),
                };
                InputOutput.Log("HERE");
                updatedList.Add(newTest);
                // SetCurrentValue changes the value while keeping any binding on the property, so
                // the two-way binding carries the new list to the host.
                SetCurrentValue(TestsDisplayedProperty, updatedList);
                InputOutput.Log($"{TestsDisplayed.Count} is updated count of TestsDisplayed : TestActionButton");
            }
            catch (Exception ex)
            {
                InputOutput.Log("Error adding a button: " + ex.Message);
                throw;
            }

        }

        /// <summary>
        /// Clears every test's tolerance, file selections, clash rows and counts in place; the
        /// collection instance is kept, so the change callback does not run.
        /// </summary>
        private void ResetAll_Click(object sender, RoutedEventArgs e)
        {

            foreach (var test in TestsDisplayed)
            {
                test.Tolerance = 0;
                test.SelectedFiles1.Clear();
                test.SelectedFiles2.Clear();
                test.TestClashTable.ClashList.Clear();
                test.TotalClashCount = 0;
                test.ActiveClashCount = 0;
                test.ResolvedClashCount = 0;
                test.ReviewedClashCount = 0;
                test.ApprovedClashCount = 0;
                test.SelectedFiles1.Clear();
                test.SelectedFiles2.Clear();
            }

            // The snapshot keeps the items while the live collection is cleared and refilled,
            // which raises collection-change notifications so views redraw rows whose items were
            // changed in place.
            var updatedList = new ObservableCollection<TestItem>(TestsDisplayed);
            TestsDisplayed.Clear();
            foreach (var test in updatedList)
            {
                TestsDisplayed.Add(test);
            }

        }

        private void DeleteAll_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                // Copying and then clearing yields a new empty instance, which counts as a change
                // and so reaches the binding, unlike clearing the bound collection.
                var updatedList = new ObservableCollection<TestItem>(TestsDisplayed);
                // Reset
                updatedList.Clear();
                SetCurrentValue(TestsDisplayedProperty, updatedList);
                // With the counter back at 0 the next added test is again Test1.
                test_counter = 0;
                SelectedTest = null;

                

            }
            catch (Exception ex)
            {
                InputOutput.Log($"TestActionButton: DeleteAll_Click: Error: {ex.Message}");
                throw;
            }
        }

        // If there is selected test

        private void DeleteSelected_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                


                // Delete selected test
                if (SelectedTest != null)
                {
                    // Remove matches by equality; if SelectedTest is not in the list, the
                    // unchanged copy is still set as a new instance.
                    var updatedList = new ObservableCollection<TestItem>(TestsDisplayed);
                    updatedList.Remove(SelectedTest);
                    SetCurrentValue(TestsDisplayedProperty, updatedList);
                    // Cleared so that further delete clicks do nothing until another test is
                    // selected.
                    SelectedTest = null;

                    
                }

                
            }
            catch (Exception ex)
            {
                InputOutput.Log($"TestActionButton: DeleteSelected_Click: Error: {ex.Message}");
                throw;
            }
        }

    }
}
