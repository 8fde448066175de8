using System;

namespace Cymevio.Core.Exceptions
{
    /// <summary>
    /// Thrown when a request is made for an Element Id that did not exist.
    /// </summary>
    public class NoSuchElementException : Exception
    {
        /// <summary>
        /// The element's id that is not known.
        /// </summary>
        public string ElementId { get; }

        /// <summary>
        /// Creates a NoSuchElementException containing the ElementId in the exception message.
        /// </summary>
        /// <param name="elementId">The element's id that does not exist.</param>
        public NoSuchElementException(string elementId) :
            base($"Element '{elementId}' is not registered in the CymevioEngine.") => ElementId = elementId;
    }
}
