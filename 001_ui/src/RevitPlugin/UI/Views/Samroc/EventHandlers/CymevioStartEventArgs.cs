/*
 * An EventArgs subclass with no members, so the event itself is the only information carried.
 */
using System;

namespace RevitPlugin.UI.Views.Samroc.EventHandlers
{
    public class CymevioStartEventArgs : System.EventArgs
    {
    }
}
