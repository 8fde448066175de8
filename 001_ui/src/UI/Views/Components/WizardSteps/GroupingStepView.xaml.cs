/*
 * Turns clicks and mouse-downs on group rows into five public events and exposes the step's
 * panels, texts and buttons as read-only properties. Every row action has a click handler and a
 * mouse-down handler, and both raise the same event, so subscribers need only one handler per
 * action. Wheel input over the nested groups list is handed to the nearest outer scroll viewer
 * once the list cannot scroll further in that direction.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace RevitPlugin_Solvivo_rest.UI.Views.Components.WizardSteps
{
    public partial class GroupingStepView : UserControl
    {
        public GroupingStepView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The sender passed to these events is the row element that was clicked, unchanged. The
        /// args may be plain RoutedEventArgs or MouseButtonEventArgs, depending on which handler
        /// fired.
        /// </summary>
        public event RoutedEventHandler NavigateGroupClick;
        public event RoutedEventHandler RemoveGroupClick;
        public event RoutedEventHandler AddElementToGroupClick;
        public event RoutedEventHandler NavigateGroupElementClick;
        public event RoutedEventHandler RemoveGroupElementClick;

        private void OnNavigateGroupClick(object sender, RoutedEventArgs e)
        {
            NavigateGroupClick?.Invoke(sender, e);
        }

        /// <summary>
        /// MouseButtonEventArgs derives from RoutedEventArgs, which is why it can be passed
        /// straight to a RoutedEventHandler.
        /// </summary>
        private void OnNavigateGroupMouseDown(object sender, MouseButtonEventArgs e)
        {
            NavigateGroupClick?.Invoke(sender, e);
        }

        private void OnRemoveGroupClick(object sender, RoutedEventArgs e)
        {
            RemoveGroupClick?.Invoke(sender, e);
        }

        private void OnRemoveGroupMouseDown(object sender, MouseButtonEventArgs e)
        {
            RemoveGroupClick?.Invoke(sender, e);
        }

        private void OnAddElementToGroupClick(object sender, RoutedEventArgs e)
        {
            AddElementToGroupClick?.Invoke(sender, e);
        }

        private void OnAddElementToGroupMouseDown(object sender, MouseButtonEventArgs e)
        {
            AddElementToGroupClick?.Invoke(sender, e);
        }

        private void OnNavigateGroupElementClick(object sender, RoutedEventArgs e)
        {
            NavigateGroupElementClick?.Invoke(sender, e);
        }

        private void OnNavigateGroupElementMouseDown(object sender, MouseButtonEventArgs e)
        {
            NavigateGroupElementClick?.Invoke(sender, e);
        }

        private void OnRemoveGroupElementClick(object sender, RoutedEventArgs e)
        {
            RemoveGroupElementClick?.Invoke(sender, e);
        }

        private void OnRemoveGroupElementMouseDown(object sender, MouseButtonEventArgs e)
        {
            RemoveGroupElementClick?.Invoke(sender, e);
        }

        /// <summary>
        /// When the inner list can still scroll, the method returns early and leaves the wheel to
        /// the inner viewer. Otherwise it passes the wheel outward so the page keeps scrolling.
        /// </summary>
        private void GroupsScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            var currentScrollViewer = sender as ScrollViewer;
            if (currentScrollViewer == null)
            {
                return;
            }

            if (!ShouldBubbleMouseWheel(currentScrollViewer, e.Delta))
            {
                return;
            }

            var parentScrollViewer = FindAncestorScrollViewer(currentScrollViewer);
            if (parentScrollViewer == null)
            {
                return;
            }

            // Handling the preview event also marks its paired bubbling wheel event as handled, so
            // the inner viewer does not consume it. A new bubbling MouseWheel with the same
            // device, timestamp and delta is then raised on the parent, so the parent scrolls by
            // the same amount.
            e.Handled = true;
            var forwardedEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent,
                Source = sender
            };
            parentScrollViewer.RaiseEvent(forwardedEvent);
        }

        /// <summary>
        /// Returns true when the inner viewer cannot use the wheel. That is the case when there is
        /// nothing to scroll, when it is at the top with a positive delta (up), or when it is at
        /// the bottom with a negative delta (down). Example: with ScrollableHeight 200,
        /// VerticalOffset 200 and delta -120 the wheel bubbles; with offset 150 and the same delta
        /// it stays inside.
        /// </summary>
        private static bool ShouldBubbleMouseWheel(ScrollViewer currentScrollViewer, int delta)
        {
            if (currentScrollViewer.ScrollableHeight <= 0)
            {
                return true;
            }

            if (delta > 0 && currentScrollViewer.VerticalOffset <= 0)
            {
                return true;
            }

            if (delta < 0 && currentScrollViewer.VerticalOffset >= currentScrollViewer.ScrollableHeight)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Starts from the parent of start, so start itself is never returned. When an element has
        /// no visual parent, the search falls back to its logical parent. Returns null once neither
        /// parent exists.
        /// </summary>
        private static ScrollViewer FindAncestorScrollViewer(DependencyObject start)
        {
            DependencyObject current = start;

            while (current != null)
            {
                DependencyObject visualParent = VisualTreeHelper.GetParent(current);
                if (visualParent is ScrollViewer scrollViewer)
                {
                    return scrollViewer;
                }

                if (visualParent != null)
                {
                    current = visualParent;
                    continue;
                }

                // The logical parent is looked up only for FrameworkElements, and any other
                // element without a visual parent ends the search.
                if (current is FrameworkElement frameworkElement)
                {
                    current = LogicalTreeHelper.GetParent(frameworkElement);
                    continue;
                }

                break;
            }

            return null;
        }

        /// <summary>
        /// These elements make up the existing-groups summary, so outside code can show it and fill
        /// in the count, element and date texts.
        /// </summary>
        public Border ExistingDataPanel => GroupingExistingDataPanel;
        public TextBlock ExistingHeaderText => GroupingExistingHeaderText;
        public TextBlock ExistingSubtitleText => GroupingExistingSubtitleText;
        public Border ExistingSummaryCard => GroupingExistingSummaryCard;
        public Grid ExistingButtonsGrid => GroupingExistingButtonsGrid;
        public TextBlock ExistingCountText => GroupingExistingCountText;
        public TextBlock ExistingElementsText => GroupingExistingElementsText;
        public TextBlock ExistingDateText => GroupingExistingDateText;

        /// <summary>
        /// Groups panel component
        /// </summary>
        public Border GroupsPanel => GroupsListPanel;

        /// <summary>
        /// Groups items control component
        /// </summary>
        public ItemsControl GroupsItems => GroupsItemsControl;

        /// <summary>
        /// Empty message component
        /// </summary>
        public TextBlock EmptyGroupsText => NoGroupsText;

        /// <summary>
        /// These are the selection-mode elements, including the spinner's rotation transform that
        /// outside code can rotate.
        /// </summary>
        public Border SelectionPanel => GroupingSelectionPanel;
        public RotateTransform SpinnerRotation => GroupingSpinnerRotation;
        public TextBlock SelectionStatusText => GroupingSelectionStatusText;
        public TextBlock SelectionCountText => GroupingSelectionCountText;

        public Button ViewExistingGroupsBtn => ViewExistingGroupsButton;
        public Button UseExistingGroupsBtn => UseExistingGroupsButton;
        public Button ExistingAddGroupBtn => ExistingAddGroupButton;
        public Button ExistingSkipGroupingBtn => ExistingSkipGroupingButton;
        public Button AddGroupBtn => AddGroupButton;
        public Button SkipGroupingBtn => SkipGroupingButton;
        public Button CancelSelectionBtn => CancelSelectionButton;
        public Button ClearAllGroupsBtn => ClearAllGroupsButton;

        public Grid BottomActionsPanel => BottomGroupingActionsPanel;
    }
}
