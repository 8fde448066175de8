/*
 * Event data holding a settable list of element ID strings; the list is not initialized here.
 */
using System;
using System.Collections.Generic;

namespace RevitPlugin.UI.Views.Samroc.ElementEventArgs
{
    public class ElementModifiedEventArgs : System.EventArgs
    {
        public List<string> ElementIds { get; set; }
    }
}
