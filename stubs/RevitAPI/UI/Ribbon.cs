// Stand-in for the Revit API (RevitAPIUI.dll), the ribbon: not Revit. Panels and buttons are
// only recorded; there is no ribbon to draw them on.
using System.Collections.Generic;
using System.Windows.Media;

namespace Autodesk.Revit.UI
{
    public enum ContextualHelpType { Url = 1 }

    public class ContextualHelp
    {
        public ContextualHelp(ContextualHelpType helpType, string helpPath) { HelpType = helpType; HelpPath = helpPath; }
        public ContextualHelpType HelpType { get; }
        public string HelpPath { get; }
    }

    public abstract class RibbonItemData
    {
        protected RibbonItemData(string name) { Name = name; }
        public string Name { get; }
        public string Text { get; set; }
        public string ToolTip { get; set; }
        public string LongDescription { get; set; }
        public ContextualHelp ContextualHelp { get; private set; }
        public void SetContextualHelp(ContextualHelp help) => ContextualHelp = help;
    }

    public class PushButtonData : RibbonItemData
    {
        public PushButtonData(string name, string text, string assemblyName, string className) : base(name)
        {
            Text = text;
            AssemblyName = assemblyName;
            ClassName = className;
        }
        public string AssemblyName { get; set; }
        public string ClassName { get; set; }
        public string AvailabilityClassName { get; set; }
        public ImageSource LargeImage { get; set; }
        public ImageSource Image { get; set; }
    }

    public class RibbonItem
    {
        internal RibbonItem(RibbonItemData data) { Data = data; }
        public RibbonItemData Data { get; }
    }

    public class PushButton : RibbonItem
    {
        internal PushButton(PushButtonData data) : base(data) { }
    }

    public class RibbonPanel
    {
        internal RibbonPanel(string name) { Name = name; }
        public string Name { get; }
        /// <summary>
        /// The new item is not kept on the panel, so a second item with the same name raises no
        /// error here, unlike Revit.
        /// </summary>
        public RibbonItem AddItem(RibbonItemData data)
        {
            return data is PushButtonData button ? new PushButton(button) : new RibbonItem(data);
        }
    }
}
