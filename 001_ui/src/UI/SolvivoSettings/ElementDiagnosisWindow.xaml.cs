/*
 * Lets the user step through a list of errors, each tied to a deleted element and to the unique
 * IDs of the elements that were connected to it. The constructor numbers the entries into a
 * collection bound to the list box. The shared _currentIndex is moved by the Previous and Next
 * buttons and by list clicks, and every move goes through UpdateUI, which refreshes the labels,
 * selects and shows the connected elements in Revit, and keeps the list selection in step. Changes
 * to the model go through ExternalEvents that Revit runs later. On close, every entry with its
 * resolved flag is written to the CSV path.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Newtonsoft.Json.Linq;
using Run;

namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    // ViewModel class
    public class ErrorItem
    {
        /// <summary>
        /// ErrorNumber is the 1-based position in the original list, for example 3 for the third
        /// tuple.
        /// </summary>
        public int ErrorNumber { get; set; }
        public string DeletedElement { get; set; }
        public List<string> ConnectedElements { get; set; }
        public string Category { get; set; }
        /// <summary>
        /// The int IDs from the constructor widen to long here.
        /// </summary>
        public long ElementId { get; set; }
        /// <summary>
        /// ErrorItem raises no change notifications, so Status and DisplayText are only read again
        /// when the list's ItemsSource is reset.
        /// </summary>
        public bool isResolved { get; set; }

        public string DisplayText => $"Error {ErrorNumber}: {ElementId} ({Category})";

        public string Status => isResolved ? "Resolved" : "Unresolved";
    }

    public partial class ElementDiagnosisWindow : Window
    {
        private readonly UIDocument _uiDoc;
        private readonly Document _doc;
        /// <summary>
        /// Built once in the constructor and never added to or removed from, so Count is fixed for
        /// the life of the window.
        /// </summary>
        private readonly ObservableCollection<ErrorItem> _elements;
        /// <summary>
        /// The index into _elements of the error being shown. It is kept between 0 and Count - 1 by
        /// the navigation handlers.
        /// </summary>
        private int _currentIndex;
        private readonly ExternalEvent _zoomEvent;
        private readonly ExternalEvent _2dViewEvent;
        private readonly ExternalEvent _connectEvent;
        private readonly ConnectElementsHandler _connectElementsHandler;
        private readonly Open2DViewHandler _open2DViewHandler;
        private readonly string _csvFilePath;

        public ElementDiagnosisWindow(
            UIDocument uiDoc,
            List<(string DeletedElement, List<string> ConnectedElements, string Category, int ElementId, bool isResolved)> elements,
            ExternalEvent zoomEvent,
            ExternalEvent twoDViewEvent,
            ExternalEvent connectEvent,
            ConnectElementsHandler connectElementsHandler,
            Open2DViewHandler open2DViewHandler,
            string csvFilePath)
        {
            _uiDoc = uiDoc;
            _doc = uiDoc.Document;
            _zoomEvent = zoomEvent;
            _2dViewEvent = twoDViewEvent;
            _connectEvent = connectEvent;
            _connectElementsHandler = connectElementsHandler;
            _open2DViewHandler = open2DViewHandler;
            _csvFilePath = csvFilePath;
            // Select with an index numbers the entries, so the tuples at positions 0, 1 and 2
            // become Error 1, 2 and 3.
            _elements = new ObservableCollection<ErrorItem>(
                elements.Select((e, i) => new ErrorItem
                {
                    ErrorNumber = i + 1,
                    DeletedElement = e.DeletedElement,
                    ConnectedElements = e.ConnectedElements,
                    Category = e.Category,
                    ElementId = e.ElementId,
                    isResolved = e.isResolved
                })
            );

            // The collection is built before InitializeComponent, but ErrorListBox and the labels
            // exist only after it, so ItemsSource and UpdateUI must come after this call.
            InitializeComponent();
            ErrorListBox.ItemsSource = _elements;
            _currentIndex = 0;
            UpdateUI();

            // The window is 350 by 500 while it has focus and 270 by 150 while the user works in
            // Revit.
            this.Activated += Window_Activated;
            this.Deactivated += Window_Deactivated;
        }

        private void Window_Activated(object sender, EventArgs e)
        {
            // Change these values to your desired "active" dimensions
            this.Width = 350;
            this.Height = 500;
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            // Change these values to your desired "inactive" dimensions
            this.Width = 270;
            this.Height = 150;
        }


        private void UpdateUI()
        {
            // With no errors the labels keep their XAML text and the button states are not
            // changed.
            if (_elements.Count == 0) return;

            // Assumes _currentIndex is in range; every caller keeps it between 0 and Count - 1.
            var error = _elements[_currentIndex];
            ErrorLabel.Text = $"Error {error.ErrorNumber} of {_elements.Count}";
            ElementIdLabel.Text = $"Element Id: {error.ElementId}";
            CategoryLabel.Text = $"Category: {error.Category}";

            // Automatically highlight ALL connected elements every time the selection changes
            HighlightElement();

            // When this actually changes the selection, ErrorListBox_SelectionChanged calls
            // UpdateUI again for the same index; that nested call sets the same index, raises no
            // further event, and so stops the recursion.
            ErrorListBox.SelectedIndex = _currentIndex;
            // With 3 errors and index 2, Previous is enabled and Next is disabled.
            PreviousButton.IsEnabled = _currentIndex > 0;
            NextButton.IsEnabled = _currentIndex < _elements.Count - 1;
        }

        private void ResolveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_elements.Count == 0) return;
            // Only the flag in memory changes here; it reaches the CSV when the window closes.
            _elements[_currentIndex].isResolved = true;

            // Force ListBox refresh
            ErrorListBox.ItemsSource = null;
            // Setting ItemsSource to null and back makes the list read each item's Status again,
            // because ErrorItem sends no notification.
            ErrorListBox.ItemsSource = _elements;
        }

        private void UnresolveButton_Click(object sender, RoutedEventArgs e)
        {
            if (_elements.Count == 0) return;
            _elements[_currentIndex].isResolved = false;

            // Force ListBox refresh
            ErrorListBox.ItemsSource = null;
            ErrorListBox.ItemsSource = _elements;
        }

        private void HighlightElement()
        {
            var elementIdsToHighlight = new List<ElementId>();

            // Add ALL connected elements to the list
            foreach (var connectedElementIdString in _elements[_currentIndex].ConnectedElements)
            {
                // The string overload of Document.GetElement looks up an element by its UniqueId.
                // IDs whose element is no longer in the document return null and are skipped.
                var connectedElement = _doc.GetElement(connectedElementIdString);
                if (connectedElement != null)
                {
                    elementIdsToHighlight.Add(connectedElement.Id);
                }
            }

            // If we have elements to highlight...
            if (elementIdsToHighlight.Any())
            {
                // Select them and show them in the view
                _uiDoc.Selection.SetElementIds(elementIdsToHighlight);
                // If none of the IDs resolve, the current Revit selection and view are left as
                // they are.
                _uiDoc.ShowElements(elementIdsToHighlight);
            }
        }

        private void HighlightButton_Click(object sender, RoutedEventArgs e)
        {
            HighlightElement();
        }

        private void PreviousButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex > 0)
            {
                _currentIndex--;
                UpdateUI();
            }
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            if (_currentIndex < _elements.Count - 1)
            {
                _currentIndex++;
                UpdateUI();
            }
        }

        private void ErrorListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This triggers when user clicks an item, which triggers UpdateUI -> Highlight
            if (ErrorListBox.SelectedIndex != -1)
            {
                _currentIndex = ErrorListBox.SelectedIndex;
                UpdateUI();
            }
        }

        private void Open2DViewButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no errors this indexing throws, and the catch below only logs it.
                List<string> connectedElementIds = _elements[_currentIndex].ConnectedElements;

                if (connectedElementIds.Count > 0)
                {
                    // The first connected ID is passed as the location, together with the full
                    // list.
                    var location = connectedElementIds.First();
                    _open2DViewHandler.SetParameters(_doc, location, connectedElementIds);
                    // Raise only queues the request, so this method returns before the handler
                    // opens any view.
                    _2dViewEvent.Raise();
                }
                else
                {
                    MessageBox.Show("No connected elements available to open in 2D view.", "Error");
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Error opening 2D view: {ex.Message}Error");
            }
        }

        private void AutoConnectButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // This uses the user's current Revit selection, not the connected elements of the
                // error shown, so any two elements can be connected.
                var selectedIds = _uiDoc.Selection.GetElementIds();

                // Check: Exactly 2 elements?
                if (selectedIds.Count == 2)
                {
                    Element element1 = _doc.GetElement(selectedIds.First());
                    // With exactly two IDs, First and Last are the two different elements, in the
                    // collection's enumeration order.
                    Element element2 = _doc.GetElement(selectedIds.Last());

                    _connectElementsHandler.SetParameters(_doc, element1, element2);
                    // The handler does the connection later in Revit's API context, so errors from
                    // it are not caught here.
                    _connectEvent.Raise();
                }
                else
                {
                    MessageBox.Show("Select exactly two elements to auto-connect.", "Error");
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during auto-connect: {ex.Message}", "Error");
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);

            try
            {
                // With no entries nothing is written, and an existing file at the path stays as it
                // was.
                if (_elements != null && _elements.Count > 0)
                {
                    // This StreamWriter constructor overwrites the file rather than appending to
                    // it.
                    using (var writer = new System.IO.StreamWriter(_csvFilePath))
                    {
                        writer.WriteLine("DeletedElement,ConnectedElements,Category,ElementId,IsResolved");
                        foreach (var item in _elements)
                        {
                            // Connected IDs are joined with semicolons to keep them in one
                            // comma-separated column, for example a and b become a;b.
                            var connected = string.Join(";", item.ConnectedElements);
                            // isResolved is written as True or False.
                            var line = $"{item.DeletedElement},{connected},{item.Category},{item.ElementId},{item.isResolved}";
                            writer.WriteLine(line);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The window is already closed here, so the failure is reported in a separate
                // message box.
                MessageBox.Show("Failed to save CSV on close: " + ex.Message);
            }
        }

    }
}
