namespace Run
{
    using System;
    using System.Collections.Generic;
    using Cymevio.Core.Api;
    using Cymevio.Core.DTO;

    /// <summary>
    /// Event args raised after clash detection completes
    /// (whether successful or not).
    /// </summary>
    public sealed class CymevioClashResultsEventArgs : EventArgs
    {
        /// <summary>
        /// Null lists and messages become empty values, so handlers can iterate Clashes and read
        /// ErrorMessage without null checks. Engine is stored as passed.
        /// </summary>
        public CymevioClashResultsEventArgs(
            CymevioEngine engine,
            IReadOnlyList<CymevioClashInfo> clashes,
            bool success,
            string? errorMessage = null)
        {
            Engine       = engine;
            // A failed run can pass null here and still hand handlers an empty list.
            Clashes      = clashes   ?? Array.Empty<CymevioClashInfo>();
            Success      = success;
            ErrorMessage = errorMessage ?? string.Empty;
        }

        /// <summary>The Cymevio engine that ran the detection.</summary>
        public CymevioEngine Engine { get; }

        /// <summary>All clashes found. Empty list if none.</summary>
        public IReadOnlyList<CymevioClashInfo> Clashes { get; }

        /// <summary>True if the Cymevio run succeeded.</summary>
        public bool Success { get; }

        /// <summary>Human-readable error description when <see cref="Success"/> is false.</summary>
        public string ErrorMessage { get; }
    }
}
