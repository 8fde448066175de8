/*
 * Defines the row model for one clash and the table control that hosts clash data. ClashTable
 * exposes the selected test, a string-to-string lookup and a pair-keyed dictionary of doubles as
 * two-way dependency properties. Each change callback re-raises PropertyChanged so bindings that
 * listen through INotifyPropertyChanged also refresh. HasSelectedTest is derived from SelectedTest
 * and is announced together with it.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Windows;
using System.Windows.Controls;

namespace SyraVio.UI.Views.SyraVio
{
    /// <summary>
    /// Built by TestClashTable for each kept pair: Element1 and Element2 are the pair's keys,
    /// Severity its value, and the two long fields the values looked up for each element in its
    /// Conversion dictionary.
    /// </summary>
    public class ClashDisplayEntry
    {
        private bool imageCaptured = false;
        public string Name { get; set; }
        public string Element1 { get; set; }
        public string Element2 { get; set; }
        public double Severity { get; set; }
        public ClashStatus Status { get; set; }

        public long ElementToDisplay1 { get; set; }
        public long ElementToDisplay2 { get; set; }
    }
    public partial class ClashTable : UserControl, INotifyPropertyChanged
    {
        public static readonly DependencyProperty SelectedTestProperty =
          DependencyProperty.Register(
              nameof(SelectedTest),
              typeof(TestItem),
              typeof(ClashTable),
              new FrameworkPropertyMetadata(
                  null,
                  FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                  OnSelectedTestChanged
              )
          );

        public static readonly DependencyProperty BelongsToFileProperty =
          DependencyProperty.Register(
              nameof(BelongsToFile),
              typeof(Dictionary<string, string>),
              typeof(ClashTable),
              new FrameworkPropertyMetadata(
                  null,
                  FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                  OnBelongsToFileChanged
              )
          );

        /// <summary>
        /// The key is a tuple, so a lookup needs both strings in the stored order; (a, b) and (b,
        /// a) are different keys.
        /// </summary>
        public static readonly DependencyProperty AllClashListProperty =
      DependencyProperty.Register(
          nameof(AllClashList),
          typeof(Dictionary<(string file1, string file2), double>),
          typeof(ClashTable),
          new FrameworkPropertyMetadata(
              null,
              FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
              OnAllClashListChanged
          )
      );



        public ClashTable()
        {
            InitializeComponent();
        }

        // ---------------------------
        // 🔔 Dependency Properties
        // ---------------------------


        public Dictionary<string, string> BelongsToFile
        {
            get => (Dictionary<string, string>)GetValue(BelongsToFileProperty);
            set => SetValue(BelongsToFileProperty, value);
        }

        private static void OnBelongsToFileChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ClashTable table)
                table.OnPropertyChanged(nameof(BelongsToFile));
        }

        private static void OnAllClashListChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ClashTable table)
                table.OnPropertyChanged(nameof(AllClashList));
        }

        public Dictionary<(string file1, string file2), double> AllClashList
        {
            get => (Dictionary<(string file1, string file2), double>)GetValue(AllClashListProperty);
            set => SetValue(AllClashListProperty, value);
        }

        /// <summary>
        /// Runs for every change, including those made by a binding, which calls SetValue without
        /// going through the CLR setter; raising HasSelectedTest here keeps the derived flag
        /// current in that case.
        /// </summary>
        private static void OnSelectedTestChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ClashTable table)
            {
                table.OnPropertyChanged(nameof(table.SelectedTest));
                table.OnPropertyChanged(nameof(table.HasSelectedTest));
            }
        }

        /// <summary>
        /// Has no storage of its own, so views only see a new value when PropertyChanged is raised
        /// for it after SelectedTest changes.
        /// </summary>
        public bool HasSelectedTest => SelectedTest != null;

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public TestItem SelectedTest
        {
            get => (TestItem)GetValue(SelectedTestProperty);
            // Setting through this accessor raises HasSelectedTest twice when the value differs,
            // once from the change callback and once here.
            set
            {
                SetValue(SelectedTestProperty, value);
                OnPropertyChanged("HasSelectedTest");
            }
        }

    }
}
