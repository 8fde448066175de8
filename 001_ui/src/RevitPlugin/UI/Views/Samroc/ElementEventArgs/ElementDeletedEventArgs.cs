/*
 * Event data holding a settable list of element ID strings, shaped like its sibling classes.
 */
using System;
using System.Collections.Generic;

namespace RevitPlugin.UI.Views.Samroc.ElementEventArgs
{
    public class ElementDeletedEventArgs : System.EventArgs
    {
        public List<string> ElementIds { get; set; }
    }
}
