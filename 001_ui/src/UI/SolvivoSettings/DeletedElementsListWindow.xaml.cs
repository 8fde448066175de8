/*
 * Shows the deleted elements as a list of ID and category. The constructor copies each tuple into
 * an ElementDetails object and binds the result to the list; the close button closes the window.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace RevitPlugin_Solvivo_rest.UI.SolvivoSettings
{
    public partial class DeletedElementsListWindow : Window
    {
        public DeletedElementsListWindow(List<(string ElementId, string Category)> deletedElements)
        {
            InitializeComponent();

            // Convert the list of tuples into a list of a custom class for binding
            var elementDetails = new List<ElementDetails>();
            // Order is kept, and an empty input gives an empty list rather than an error.
            foreach (var element in deletedElements)
            {
                var elementId = element.Item1;
                var category = element.Item2;
                elementDetails.Add(new ElementDetails
                {
                    ElementId = elementId,
                    Category = category
                });
            }

            DeletedElementsList.ItemsSource = elementDetails;
        }
        private void Close_Click(object sender, RoutedEventArgs e)
        {
            // Close the window
            Close();
        }
    }

    /// <summary>
    /// WPF binding reads properties, and the value-tuple elements are fields, so this class gives
    /// the XAML named properties to bind to.
    /// </summary>
    public class ElementDetails
    {
        public string ElementId { get; set; }
        public string Category { get; set; }
    }
}
