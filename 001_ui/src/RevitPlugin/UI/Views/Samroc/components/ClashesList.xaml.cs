using System;
using System.Windows;
using System.Windows.Controls;
using System.Collections.ObjectModel;
using RevitPlugin.UI.Views.Samroc.models;

namespace RevitPlugin.UI.Views.Samroc.components
{
    /// <summary>
    /// Event arguments for a clash refresh request; carries no extra payload.
    /// </summary>
    public class ClashRefreshEventArgs : EventArgs
    {
    }

    /// <summary>
    /// Carries the result of a clash refresh, indicating success or failure.
    /// </summary>
    public class ClashRefreshCompletedEventArgs : EventArgs
    {
        /// <summary>
        /// True when the refresh completed successfully.
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// Number of clash rows returned by the refresh.
        /// </summary>
        public int ClashCount { get; set; }

        /// <summary>
        /// Error description when <see cref="Success"/> is false.
        /// </summary>
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// Carries the clash row a navigation request within <see cref="ClashesList"/> refers to.
    /// </summary>
    public class ClashNavigationEventArgs : EventArgs
    {
        /// <summary>
        /// The clash row to navigate to.
        /// </summary>
        public IClashRow ClashRow { get; set; }
    }

    public partial class ClashesList : UserControl
    {
        /// <summary>
        /// Default stays null rather than a new collection, because a reference-type default in
        /// metadata would be one instance shared by every ClashesList; the getter therefore returns
        /// null until a collection is assigned or bound.
        /// </summary>
        public static readonly DependencyProperty CymevioClashRowsProperty = DependencyProperty.Register(
            nameof(CymevioClashRows),
            typeof(ObservableCollection<CymevioClashRow>),
            typeof(ClashesList),
            new PropertyMetadata(null));

        /// <summary>
        /// This default message shows until a binding or caller sets StatusText.
        /// </summary>
        public static readonly DependencyProperty StatusTextProperty = DependencyProperty.Register(
            nameof(StatusText),
            typeof(string),
            typeof(ClashesList),
            new PropertyMetadata("KlashBIM clashes are not available yet."));

        public ClashesList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// WPF bindings and XAML call SetValue directly and skip this wrapper, so extra logic added
        /// to get or set would not run for them.
        /// </summary>
        public ObservableCollection<CymevioClashRow> CymevioClashRows
        {
            get => (ObservableCollection<CymevioClashRow>)this.GetValue(CymevioClashRowsProperty);
            set => this.SetValue(CymevioClashRowsProperty, value);
        }

        public string StatusText
        {
            get => (string)this.GetValue(StatusTextProperty);
            set => this.SetValue(StatusTextProperty, value);
        }
    }
}
