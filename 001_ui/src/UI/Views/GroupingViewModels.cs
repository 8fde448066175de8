using System.Collections.Generic;
using System.Windows;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    /// <summary>
    /// Represents a group in the left panel list.
    /// </summary>
    public class GroupListItemViewModel
    {
        public ElementGroup Group { get; set; }
        public string DisplayGroupName { get; set; }
        public string GroupCategory { get; set; }
        public string GroupSource { get; set; }
        /// <summary>
        /// Starts empty, so the list is not null unless it is reassigned.
        /// </summary>
        public List<GroupElementListItemViewModel> Elements { get; set; } = new List<GroupElementListItemViewModel>();
        /// <summary>
        /// This is not derived from Elements; its default value is Visible until a caller sets it.
        /// </summary>
        public Visibility EmptyGroupMessageVisibility { get; set; }
    }

    /// <summary>
    /// Represents an element row inside a group.
    /// </summary>
    public class GroupElementListItemViewModel
    {
        public ElementGroup Group { get; set; }
        public string UniqueId { get; set; }
        public string DisplayId { get; set; }
        public string DetailText { get; set; }
    }
}
