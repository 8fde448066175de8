/*
 * Runs the grouping step of the clash wizard. The user can view, create, extend, trim and delete
 * element groups, and jump the Revit selection to group members. Groups store their members as
 * Revit unique ids. They are persisted through _configManager and mirrored in
 * _currentSessionGroups. Most edits recompute a group's derived fields, save it, and call
 * SyncGroupingUiState, which refreshes the list and marks the Grouping step complete or resets it.
 * A unique id is resolved first against the active document and then against each loaded link.
 * Picking hides the window during Revit's PickObject and shows it again in a finally block.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using RevitPlugin_Solvivo_rest.UI.Views.Wizard;
using Run;
using static Run.InputOutput;

namespace RevitPlugin_Solvivo_rest.UI.Views
{
    public partial class ClashResolutionWizard : Window
    {
        /// <summary>
        /// Builds the category label shown for a group by resolving each stored unique id live, so
        /// deleted or unloaded members add nothing. Names are deduplicated case-insensitively, so
        /// "Ducts" and "ducts" give one entry (the first seen). "Ducts" plus "Pipes" gives "Mixed
        /// categories". The stored group.Category is used only when no member resolves. After that,
        /// elements decides between the last two messages; its Count is read without a null check,
        /// so callers must pass a list.
        /// </summary>
        private string GetGroupCategoryText(ElementGroup group, List<GroupElementListItemViewModel> elements)
        {
            var categories = (group?.ElementUniqueIds ?? new List<string>())
                .Select(uniqueId => ResolveGroupedElement(uniqueId, group)?.Element?.Category?.Name)
                .Where(category => !string.IsNullOrWhiteSpace(category))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            if (categories.Count == 1)
            {
                return categories[0];
            }
            if (categories.Count > 1)
            {
                return "Mixed categories";
            }
            if (!string.IsNullOrWhiteSpace(group?.Category))
            {
                return group.Category;
            }
            return elements.Count > 0 ? "Category unavailable" : "No elements";
        }

        /// <summary>
        /// Labels a group's origin, using "Unknown" when a linked group has no file name recorded.
        /// </summary>
        private string GetGroupSourceText(ElementGroup group)
        {
            if (group?.IsFromLinkedFile == true)
            {
                return $"Linked file: {group.LinkedFileName ?? "Unknown"}";
            }

            return "Host file";
        }

        /// <summary>
        /// Shortens an id for display to its last eight characters; for example, a twelve-character
        /// id keeps only characters five to twelve. Ids of eight characters or fewer are returned
        /// whole, and null or blank input gives "unknown".
        /// </summary>
        private string TrimUniqueId(string uniqueId)
        {
            if (string.IsNullOrWhiteSpace(uniqueId))
            {
                return "unknown";
            }

            return uniqueId.Length > 8 ? uniqueId.Substring(uniqueId.Length - 8) : uniqueId;
        }

        /// <summary>
        /// Makes the list panel visible before refreshing it, so the rebuilt list is on screen.
        /// </summary>
        private void ViewExistingGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            GroupsListPanel.Visibility = Visibility.Visible;
            RefreshGroupsList();
        }

        /// <summary>
        /// Accepts the stored grouping as it is; only the group count from the summary tuple is
        /// used, to mark the step complete.
        /// </summary>
        private void UseExistingGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            if (_configManager == null || !_configManager.HasGroupingData())
            {
                MessageBox.Show("No existing groups found.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            var (groupCount, _, _) = _configManager.GetGroupingSummary();
            CompleteGroupingSection(groupCount);
        }

        /// <summary>
        /// Starts building a new group. fromLinkedDocument is fixed to false here, so this path
        /// always selects from the base document. The list panel is shown and refreshed before
        /// StartElementSelection runs, so existing groups are visible while the user picks.
        /// </summary>
        private void AddGroupButton_Click(object sender, RoutedEventArgs e)
        {
            Log("[Grouping] AddGroupButton_Click triggered");
            Log($"[Grouping] _document is {(_document != null ? "valid" : "NULL")}");
            Log($"[Grouping] _commandData is {(_commandData != null ? "valid" : "NULL")}");

            if (_document == null)
            {
                Log("[Grouping] ERROR: No active document");
                MessageBox.Show("No active Revit document found.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            bool fromLinkedDocument = false;
            Log($"[Grouping] Source selection: {(fromLinkedDocument ? "Linked Document" : "Base Document")}");

            GroupsListPanel.Visibility = Visibility.Visible;
            RefreshGroupsList();

            Log("[Grouping] Calling StartElementSelection");
            StartElementSelection(fromLinkedDocument);
        }
        
        /// <summary>
        /// Skipping only happens when a step named "Grouping" exists; otherwise the click does
        /// nothing.
        /// </summary>
        private void SkipGroupingButton_Click(object sender, RoutedEventArgs e)
        {
            var step = _stepManager.GetStep("Grouping");
            if (step != null)
            {
                _stepManager.SkipStep(step);
                _stepManager.GoToNext();
            }
        }
        
        /// <summary>
        /// After a Yes, clears the persisted groups and the session list before refreshing. It then
        /// resets the step to incomplete and restores the panels, instead of going through
        /// SyncGroupingUiState.
        /// </summary>
        private void ClearAllGroupsButton_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Are you sure you want to clear all groups?\nThis cannot be undone.",
                "Clear All Groups",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            
            if (result == MessageBoxResult.Yes)
            {
                _configManager?.ClearGroupingData();
                _currentSessionGroups.Clear();
                RefreshGroupsList();
                ResetGroupingSectionState();
            }
        }
        /// <summary>
        /// The group arrives through the clicked element's Tag. A null group, a missing member list
        /// or an empty member list shows an info message instead of navigating.
        /// </summary>
        private void NavigateGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as System.Windows.FrameworkElement;
                var group = button?.Tag as ElementGroup;
                if (group != null && group.ElementUniqueIds != null && group.ElementUniqueIds.Count > 0)
                {
                    NavigateToGroupElements(group);
                }
                else
                {
                    MessageBox.Show("No elements to navigate in this group.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                Log($"[Grouping] Error navigating group: {ex.Message}");
                MessageBox.Show($"Error navigating group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Deletes a group after confirmation, matching by GroupId in both the persisted store and
        /// the session list. RemoveAll drops every session entry with that id, not just the first.
        /// </summary>
        private void RemoveGroup_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var button = sender as System.Windows.FrameworkElement;
                var group = button?.Tag as ElementGroup;
                if (group == null) return;

                var result = MessageBox.Show(
                    $"Remove group '{group.GroupName}' with {group.ElementUniqueIds?.Count ?? 0} elements?",
                    "Remove Group",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    _configManager?.RemoveElementGroup(group.GroupId);
                    _currentSessionGroups.RemoveAll(g => g.GroupId == group.GroupId);
                    Log($"[Grouping] Removed group '{group.GroupName}'");
                    SyncGroupingUiState();
                }
            }
            catch (Exception ex)
            {
                Log($"[Grouping] Error removing group: {ex.Message}");
                MessageBox.Show($"Error removing group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Adds one picked element to the group whose button was clicked. The pick uses the group's
        /// own source kind, so a linked group only accepts linked elements. Pressing Esc makes
        /// PickObject throw OperationCanceledException, which is only logged. Derived fields are
        /// recomputed before saving, so ElementIds and Category match the new member list.
        /// </summary>
        private void AddElementToGroup_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.FrameworkElement;
            var group = button?.Tag as ElementGroup;
            if (group == null)
            {
                return;
            }

            try
            {
                var pickedElement = PromptForSingleGroupElement(group.IsFromLinkedFile);
                if (pickedElement == null || string.IsNullOrWhiteSpace(pickedElement.UniqueId))
                {
                    return;
                }

                // Groups loaded without a member list get an empty one here, so the Contains and
                // Add calls below cannot fail on null.
                group.ElementUniqueIds ??= new List<string>();
                // Duplicates are detected by exact, case-sensitive string comparison of unique
                // ids.
                if (group.ElementUniqueIds.Contains(pickedElement.UniqueId))
                {
                    MessageBox.Show("That element is already part of this group.", "Info", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                group.ElementUniqueIds.Add(pickedElement.UniqueId);
                // The linked file name is filled from the pick only when the group has none yet,
                // so an existing name is never overwritten.
                if (group.IsFromLinkedFile && string.IsNullOrWhiteSpace(group.LinkedFileName))
                {
                    group.LinkedFileName = pickedElement.LinkedFileName;
                }

                UpdateElementGroupMetadata(group);
                _configManager?.UpdateElementGroup(group);

                Log($"[Grouping] Added element {pickedElement.ElementIdInteger} to group '{group.GroupName}'");
                SyncGroupingUiState();
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                Log("[Grouping] Add element to group cancelled by user");
            }
            catch (Exception ex)
            {
                Log($"[Grouping] Error adding element to group: {ex.Message}");
                MessageBox.Show($"Error adding element to group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// The Tag holds a list-item view model that carries both the owning group and the member's
        /// unique id.
        /// </summary>
        private void NavigateGroupElement_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.FrameworkElement;
            var groupElement = button?.Tag as GroupElementListItemViewModel;
            if (groupElement == null)
            {
                return;
            }

            try
            {
                NavigateToSingleGroupElement(groupElement.Group, groupElement.UniqueId);
            }
            catch (Exception ex)
            {
                Log($"[Grouping] Error navigating element: {ex.Message}");
                MessageBox.Show($"Error navigating element: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Removes one member from a group after confirmation. If no members remain, the whole
        /// group is deleted from both stores. Otherwise the group's metadata is recomputed and
        /// saved. Either way the UI is resynchronised afterwards.
        /// </summary>
        private void RemoveGroupElement_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as System.Windows.FrameworkElement;
            var groupElement = button?.Tag as GroupElementListItemViewModel;
            var group = groupElement?.Group;
            if (group == null || string.IsNullOrWhiteSpace(groupElement.UniqueId))
            {
                return;
            }

            try
            {
                var confirmation = MessageBox.Show(
                    $"Remove {groupElement.DisplayId} from '{group.GroupName}'?",
                    "Remove Element",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (confirmation != MessageBoxResult.Yes)
                {
                    return;
                }

                // RemoveAll drops every copy of the id, so a duplicated entry cannot survive the
                // removal.
                group.ElementUniqueIds?.RemoveAll(uniqueId => uniqueId == groupElement.UniqueId);

                if (group.ElementUniqueIds == null || group.ElementUniqueIds.Count == 0)
                {
                    _configManager?.RemoveElementGroup(group.GroupId);
                    _currentSessionGroups.RemoveAll(sessionGroup => sessionGroup.GroupId == group.GroupId);
                    Log($"[Grouping] Removed last element and deleted group '{group.GroupName}'");
                }
                else
                {
                    UpdateElementGroupMetadata(group);
                    _configManager?.UpdateElementGroup(group);
                    Log($"[Grouping] Removed element {groupElement.DisplayId} from group '{group.GroupName}'");
                }

                SyncGroupingUiState();
            }
            catch (Exception ex)
            {
                Log($"[Grouping] Error removing element from group: {ex.Message}");
                MessageBox.Show($"Error removing element from group: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Selects and zooms to every resolvable member of a group. Host elements are selected by
        /// their own id. For a linked member, the containing link instance is selected instead, and
        /// the HashSet keeps each instance to one entry. resolvedCount counts members, not selected
        /// ids: three members from one link give a count of 3 but a single selectable id. The
        /// caller guarantees that ElementUniqueIds is non-null.
        /// </summary>
        private void NavigateToGroupElements(ElementGroup group)
        {
            var uiDocument = _commandData?.Application?.ActiveUIDocument;
            var activeDocument = uiDocument?.Document;
            if (uiDocument == null || activeDocument == null)
            {
                MessageBox.Show("No active Revit document.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var hostIds = new List<ElementId>();
            var linkInstanceIds = new HashSet<ElementId>();
            int resolvedCount = 0;

            foreach (var uniqueId in group.ElementUniqueIds.Distinct())
            {
                var resolvedElement = ResolveGroupedElement(uniqueId, group);
                if (resolvedElement?.Element == null)
                {
                    continue;
                }

                resolvedCount++;
                if (resolvedElement.LinkInstance != null)
                {
                    linkInstanceIds.Add(resolvedElement.LinkInstance.Id);
                }
                else
                {
                    hostIds.Add(resolvedElement.Element.Id);
                }
            }

            // Distinct is applied again to the merged list so that no ElementId appears twice in
            // the selection.
            var selectableIds = hostIds
                .Concat(linkInstanceIds)
                .Distinct()
                .ToList();

            if (selectableIds.Count == 0)
            {
                MessageBox.Show("Could not find any elements from this group in the active model.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            uiDocument.Selection.SetElementIds(selectableIds);

            try
            {
                // Zooming prefers host elements; link instances are used only when no host member
                // resolved, so a mixed group zooms to its host part.
                uiDocument.ShowElements(hostIds.Count > 0 ? hostIds : selectableIds);
            }
            catch
            {
                // Some Revit environments reject zoom calls in certain views.
            }

            Log($"[Grouping] Navigated to group '{group.GroupName}' with {resolvedCount} resolved elements");
        }

        /// <summary>
        /// Selects and zooms to one member, replacing it with its link instance when the element
        /// lives in a linked model. A warning is shown if the id no longer resolves in the active
        /// model or its links.
        /// </summary>
        private void NavigateToSingleGroupElement(ElementGroup group, string uniqueId)
        {
            var uiDocument = _commandData?.Application?.ActiveUIDocument;
            var activeDocument = uiDocument?.Document;
            if (uiDocument == null || activeDocument == null)
            {
                MessageBox.Show("No active Revit document.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var resolvedElement = ResolveGroupedElement(uniqueId, group);
            if (resolvedElement?.Element == null)
            {
                MessageBox.Show("Could not find that element in the active model.", "Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var selectableIds = resolvedElement.LinkInstance == null
                ? new List<ElementId> { resolvedElement.Element.Id }
                : new List<ElementId> { resolvedElement.LinkInstance.Id };

            uiDocument.Selection.SetElementIds(selectableIds);

            try
            {
                uiDocument.ShowElements(selectableIds);
            }
            catch
            {
                // Some Revit environments reject zoom calls in certain views.
            }

            Log($"[Grouping] Navigated to element '{uniqueId}' in group '{group?.GroupName}'");
        }

        /// <summary>
        /// Lets the user pick one element of the requested source kind and returns its id,
        /// category, id value and, for links, the link title. It returns null when there is no
        /// active document, no reference, or the element cannot be found. The wizard is hidden so
        /// Revit can take input during PickObject. The finally block shows and activates the window
        /// again even when Esc throws, and that exception still propagates to the caller.
        /// </summary>
        private PickedGroupingElement PromptForSingleGroupElement(bool fromLinkedDocument)
        {
            var uiDocument = _commandData?.Application?.ActiveUIDocument;
            var activeDocument = uiDocument?.Document;
            if (uiDocument == null || activeDocument == null)
            {
                return null;
            }

            try
            {
                Hide();
                TaskDialog.Show(
                    "Add Group Element",
                    fromLinkedDocument
                        ? "Select one linked MEP element to add to the group.\nPress ESC to cancel."
                        : "Select one host-model MEP element to add to the group.\nPress ESC to cancel.");

                var selection = uiDocument.Selection;
                var objectType = fromLinkedDocument ? Autodesk.Revit.UI.Selection.ObjectType.LinkedElement : Autodesk.Revit.UI.Selection.ObjectType.Element;
                // The cast on the first branch gives the conditional expression a common
                // ISelectionFilter type for both filters.
                var filter = fromLinkedDocument
                    ? (Autodesk.Revit.UI.Selection.ISelectionFilter)new LinkedMEPElementFilter(uiDocument)
                    : new BaseMEPElementFilter();

                var reference = selection.PickObject(
                    objectType,
                    filter,
                    fromLinkedDocument ? "Select a Duct, Pipe, or Cable Tray from linked file" : "Select a Duct, Pipe, or Cable Tray element");

                if (reference == null)
                {
                    return null;
                }

                // For a linked pick, reference.ElementId is the link instance in the host document
                // and LinkedElementId is the element inside the link document, so both lookups are
                // needed.
                if (fromLinkedDocument)
                {
                    var linkInstance = activeDocument.GetElement(reference.ElementId) as RevitLinkInstance;
                    var linkDocument = linkInstance?.GetLinkDocument();
                    var linkedElement = linkDocument?.GetElement(reference.LinkedElementId);
                    if (linkedElement == null)
                    {
                        return null;
                    }

                    return new PickedGroupingElement
                    {
                        UniqueId = linkedElement.UniqueId,
                        Category = linkedElement.Category?.Name,
                        LinkedFileName = linkDocument.Title,
                        ElementIdInteger = Run.ElementIdHelper.GetIdValue(linkedElement.Id)
                    };
                }

                var hostElement = activeDocument.GetElement(reference.ElementId);
                if (hostElement == null)
                {
                    return null;
                }

                return new PickedGroupingElement
                {
                    UniqueId = hostElement.UniqueId,
                    Category = hostElement.Category?.Name,
                    ElementIdInteger = Run.ElementIdHelper.GetIdValue(hostElement.Id)
                };
            }
            finally
            {
                Show();
                Activate();
            }
        }

        /// <summary>
        /// Turns a stored unique id into a live element. The lookup uses the active UI document,
        /// falling back to _document, and checks it first. It then checks every RevitLinkInstance,
        /// and the first match wins. For a linked group with a file name, links are filtered by
        /// comparing names without extension, case-insensitively, so "Model.rvt" matches a link
        /// titled "model". Null is returned for a blank id, no document, or no match.
        /// </summary>
        private ResolvedGroupedElement ResolveGroupedElement(string uniqueId, ElementGroup group)
        {
            var activeDocument = _commandData?.Application?.ActiveUIDocument?.Document ?? _document;
            if (activeDocument == null || string.IsNullOrWhiteSpace(uniqueId))
            {
                return null;
            }

            var hostElement = activeDocument.GetElement(uniqueId);
            if (hostElement != null)
            {
                return new ResolvedGroupedElement
                {
                    Element = hostElement,
                    SourceDocument = activeDocument
                };
            }

            var linkInstances = new FilteredElementCollector(activeDocument)
                .OfClass(typeof(RevitLinkInstance))
                .Cast<RevitLinkInstance>();

            foreach (var linkInstance in linkInstances)
            {
                var linkDocument = linkInstance.GetLinkDocument();
                // Links that are not loaded have no document and are skipped.
                if (linkDocument == null)
                {
                    continue;
                }

                if (group?.IsFromLinkedFile == true && !string.IsNullOrWhiteSpace(group.LinkedFileName))
                {
                    var expectedName = System.IO.Path.GetFileNameWithoutExtension(group.LinkedFileName);
                    var actualName = System.IO.Path.GetFileNameWithoutExtension(linkDocument.Title);
                    if (!string.Equals(expectedName, actualName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                var linkedElement = linkDocument.GetElement(uniqueId);
                if (linkedElement != null)
                {
                    return new ResolvedGroupedElement
                    {
                        Element = linkedElement,
                        SourceDocument = linkDocument,
                        LinkInstance = linkInstance
                    };
                }
            }

            return null;
        }

        /// <summary>
        /// Recomputes a group's derived fields from its members. The id list loses blanks and
        /// duplicates, and ElementIds keeps only members that currently resolve. Example: four ids
        /// with one duplicate and one unresolvable leave three unique ids and two ElementIds.
        /// Category keeps its previous value when nothing resolves. A missing linked file name is
        /// filled from the first resolved source document title.
        /// </summary>
        private void UpdateElementGroupMetadata(ElementGroup group)
        {
            if (group == null)
            {
                return;
            }

            var resolvedElements = (group.ElementUniqueIds ?? new List<string>())
                .Distinct()
                .Select(uniqueId => ResolveGroupedElement(uniqueId, group))
                .Where(resolvedElement => resolvedElement?.Element != null)
                .ToList();

            group.ElementUniqueIds = (group.ElementUniqueIds ?? new List<string>())
                .Where(uniqueId => !string.IsNullOrWhiteSpace(uniqueId))
                .Distinct()
                .ToList();

            group.ElementIds = resolvedElements
                .Select(resolvedElement => Run.ElementIdHelper.GetIdValue(resolvedElement.Element.Id))
                .Distinct()
                .ToList();

            var categories = resolvedElements
                .Select(resolvedElement => resolvedElement.Element.Category?.Name)
                .Where(category => !string.IsNullOrWhiteSpace(category))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

            group.Category = categories.Count == 1
                ? categories[0]
                : categories.Count > 1 ? "Mixed categories" : group.Category;

            if (group.IsFromLinkedFile && string.IsNullOrWhiteSpace(group.LinkedFileName))
            {
                group.LinkedFileName = resolvedElements
                    .Select(resolvedElement => resolvedElement.SourceDocument?.Title)
                    .FirstOrDefault(title => !string.IsNullOrWhiteSpace(title));
            }
        }

        /// <summary>
        /// Refreshes the list and the existing-data panel, then sets the step state from the
        /// persisted groups rather than the session list. Any stored group marks the step complete
        /// with that count, and none resets it.
        /// </summary>
        private void SyncGroupingUiState()
        {
            RefreshGroupsList();
            CheckAndShowExistingGroupingData();

            var currentGroups = _configManager?.GetElementGroups() ?? new List<ElementGroup>();
            if (currentGroups.Count > 0)
            {
                CompleteGroupingSection(currentGroups.Count);
            }
            else
            {
                ResetGroupingSectionState();
            }
        }

        /// <summary>
        /// Returns the Grouping step to incomplete and not skipped, restoring its subtitle, colour
        /// and hidden status icon before the buttons update. FindResource throws if
        /// "CalvefenTextMedium" is missing from the resources.
        /// </summary>
        private void ResetGroupingSectionState()
        {
            var step = _stepManager.GetStep("Grouping");
            if (step != null)
            {
                step.IsComplete = false;
                step.WasSkipped = false;
                step.SubtitleElement.Text = step.OriginalSubtitle;
                step.SubtitleElement.Foreground = (SolidColorBrush)FindResource("CalvefenTextMedium");
                step.StatusIconElement.Visibility = Visibility.Collapsed;
                _stepManager.UpdateButtonState();
            }

            GroupingExistingDataPanel.Visibility = Visibility.Collapsed;
            GroupsListPanel.Visibility = Visibility.Collapsed;
            GroupingBottomActionsPanel.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Abandons an in-progress selection by clearing the selecting flag and the pending group,
        /// hiding the selection panel and stopping the spinner. Saved groups are left untouched.
        /// </summary>
        private void CancelSelectionButton_Click(object sender, RoutedEventArgs e)
        {
            _isSelectingElements = false;
            _currentGroupBeingCreated = null;
            GroupingSelectionPanel.Visibility = Visibility.Collapsed;
            StopGroupingSpinner();
        }
    }
}
