using System;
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
    /// Carries the clash row a clash navigation request refers to.
    /// </summary>
    public class ClashNavigationEventArgs : EventArgs
    {
        /// <summary>
        /// The clash row to navigate to.
        /// </summary>
        public IClashRow ClashRow { get; set; }
    }
}
