/*
 * Tracks how the elements of a clash list are replaced by new elements, as a forest keyed by
 * element UID strings. The constructor makes every UID in the rows a root, marked by a parent of
 * "-1", and also a leaf. AddNewElements hangs each replaced element's new UIDs under it, pruning
 * any earlier replacement first, so leafNodes holds the current outermost elements. QueryStatus
 * walks from those leaves up through Parent against a Revit Document to sort nodes into active and
 * inactive sets. The other public queries only read Children and Parent.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using DataStructure.Calvefen;
using Newtonsoft.Json.Linq;

namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public class HubarocTree
    {
        /// <summary>
        /// Current leaves: clash UIDs not yet replaced plus the newest children. QueryStatus starts
        /// its walk from these, in sorted order.
        /// </summary>
        SortedSet<string> leafNodes = new SortedSet<string>();
        /// <summary>
        /// Maps each child UID to its parent. "-1" marks a clash-list root, and IsNodeRooted treats
        /// a missing key the same way.
        /// </summary>
        Dictionary<string, string> Parent = new Dictionary<string, string>();
        /// <summary>
        /// Maps a replaced UID to its sorted child set. PruneNode leaves an emptied set behind
        /// rather than removing the key, so a present key does not mean the node has children.
        /// </summary>
        Dictionary<string, SortedSet<string>> Children = new Dictionary<string, SortedSet<string>>();

        /// <summary>
        /// Rooted means no Parent entry or a parent of "-1". Callers rely on a false result to
        /// index Parent[node] without a key check.
        /// </summary>
        private bool IsNodeRooted(string node)
        {
            try
            {
                Run.InputOutput.Log("Node: "+node);
                if (!Parent.TryGetValue(node, out string parent))
                {
                    // No parent: this is a tree root
                    return true;
                }
                else
                {
                    return parent == "-1";
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in IsNodeRooted: {ex.StackTrace}");
                Run.InputOutput.Log($"Error in IsNodeRooted: {ex.Message}");
                throw new Exception($"Error in IsNodeRooted: {ex.Message}");
            }
        }
        /// <summary>
        /// Registers both UIDs of each row as a root and a leaf. A UID in several rows keeps its
        /// first Parent entry, and the sorted set ignores the repeat. A null list or row throws,
        /// and the catch rewraps it as a plain Exception carrying only the message.
        /// </summary>
        public HubarocTree(List<CalvefenMainRow> originalClashList)
        {
            try
            {
                Run.InputOutput.Log("SUKUNA");
                foreach (var row in originalClashList)
                {
                    // Ensure both elements are registered with Parent mapping
                    if (!Parent.TryGetValue(row.Element1UID, out _))
                        Parent[row.Element1UID] = "-1";
                    if (!Parent.TryGetValue(row.Element2UID, out _))
                        Parent[row.Element2UID] = "-1";

                    leafNodes.Add(row.Element1UID);
                    leafNodes.Add(row.Element2UID);
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in HubarocTree constructor: {ex.StackTrace}");
                Run.InputOutput.Log($"Error in HubarocTree constructor: {ex.Message}");
                throw new Exception($"Error in HubarocTree constructor: {ex.Message}");
            }
        }
        /// <summary>
        /// True only when the node has a non-empty child set, so a root, a leaf or a pruned node
        /// gives false.
        /// </summary>
        public bool NodeHasChildren(string ele)
        {
            try
            {
                if (Children.TryGetValue(ele, out SortedSet<string> count))
                {
                    Run.InputOutput.Log($"{count.Count}");
                    return count.Count > 0;
                }
                return false;
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"error: " + ex.StackTrace);
                Run.InputOutput.Log($"error:{ex}");
                throw new Exception($"{ex}");
            }

        }

        /// <summary>
        /// Clears the whole subtree under ele depth first: each child is pruned and then dropped
        /// from leafNodes and Parent, while its own Children entry stays as an empty set. ele ends
        /// as a leaf with an empty child set.
        /// </summary>
        private void PruneNode(string ele)
        {
            try
            {
                if (Children.TryGetValue(ele, out SortedSet<string> count))
                {
                    foreach (string items in count)
                    {
                        // The recursive call adds the child to leafNodes, so the removal must come
                        // after it.
                        PruneNode(items);
                        leafNodes.Remove(items);
                        Parent.Remove(items);
                    }
                    // Swapping in a new set after the loop avoids changing the set being
                    // enumerated.
                    Children[ele] = new SortedSet<string>();
                }
                leafNodes.Add(ele);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"error: " + ex.StackTrace);
                throw new Exception($"{ex}");
            }

        }

        /// <summary>
        /// Logs ele, then all its direct children, then recurses into each child, so every level's
        /// children are listed before their own subtrees.
        /// </summary>
        public void PrintSubTree(string ele)
        {
            try
            {
                Run.InputOutput.Log($"{ele} ->");
                if (Children.TryGetValue(ele, out SortedSet<string> count))
                {
                    foreach (string items in count)
                    {
                        Run.InputOutput.Log($"{items}");
                    }
                    foreach (string items in count)
                    {
                        PrintSubTree(items);
                    }
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error: {ex.StackTrace}");
                throw new Exception($"{ex}");
            }

        }

        /// <summary>
        /// Applies one round of replacements: each key is a replaced UID and its value lists the
        /// new UIDs. Any exception, including a child that already has a parent, is logged and
        /// swallowed. Entries handled before it stay applied, and the rest of the dictionary is
        /// skipped.
        /// </summary>
        public void AddNewElements(Dictionary<string, List<string>> changedElements)
        {
            try
            {
                if (changedElements == null)
                {
                    Run.InputOutput.Log($"changedElement list is null");
                    return;
                }
                foreach (KeyValuePair<string, List<string>> entry in changedElements)
                {
                    string parent = entry.Key;
                    List<string> children = entry.Value;
                    if (children.Count <= 0) continue;

                    // Allow the trivial "no change" case where the Cymevio element maps to the same UID.
                    if (children.Count == 1 && children[0] == parent)
                    {
                        continue;
                    }

                    // Pruning first removes the previous children's Parent entries. Without it,
                    // mapping A to [B, C] and later A to [B, D] would throw at B as already
                    // parented.
                    if (NodeHasChildren(parent))
                    {
                        PruneNode(parent);
                    }
                    Run.InputOutput.Log($"before tree");
                    PrintSubTree(parent);
                    // The replaced element stops being a leaf; its new children take its place in
                    // the walk QueryStatus makes.
                    leafNodes.Remove(parent);
                    Run.InputOutput.Log($"Removed the parent element {parent} from leaf nodes");
                    // if the parent doesnt exist of Children set as new
                    if (!Children.TryGetValue(parent, out SortedSet<string> _))
                    {
                        Children[parent] = new SortedSet<string>();
                    }
                    foreach (var child in children)
                    {
                        // Null entries and the parent's own UID are skipped, so a parent is never
                        // made its own child.
                        if (child != null && child != parent)
                        {
                            // Every clash-list UID already has a Parent entry of "-1", so naming
                            // one as a child throws here, as does a child claimed by a second
                            // parent.
                            if (!Parent.TryGetValue(child, out string Value))
                            {
                                Parent[child] = parent;
                            }
                            else
                            {
                                Run.InputOutput.Error($"Child element: {child} already has a parent: {Value}");
                                throw new Exception($"Child element: {child} already has a parent: {Value}");
                            }
                            if (!Children.TryGetValue(parent, out SortedSet<string> _))
                            {
                                Children[parent] = new SortedSet<string>();
                            }
                            Children[parent].Add(child);
                            Run.InputOutput.Log($"Adding child element: {child} to parent: {parent}");
                            leafNodes.Add(child);
                            Run.InputOutput.Log($"Leaf nodes: {string.Join(", ", leafNodes)}");
                        }

                    }
                    Run.InputOutput.Log($"after tree");
                    PrintSubTree(parent);
                }
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in AddNewElement: {ex.ToString()}");
            }
        }

        /// <summary>
        /// Walks breadth first from every leaf toward its root, carrying a flag that turns true
        /// once a present element is found below. An element missing from doc is inactive and
        /// passes false upward, and a present non-root element passes true upward. A present root,
        /// or any node reached with true, is active. For root A replaced by B and C, with B present
        /// and C and A missing: C goes inactive, B sends (A, true) so A is active, and C sends (A,
        /// false) so A is also inactive. A node can thus land in both sets, and a present non-root
        /// leaf adds only its ancestors, not itself.
        /// </summary>
        public (SortedSet<string> inactiveRoots, SortedSet<string> activeRoots) QueryStatus(Document doc)
        {
            try
            {
                Queue<(string Element, bool Boolean)> queue = new Queue<(string, bool)>();
                foreach (string leafNode in leafNodes)
                {
                    queue.Enqueue((leafNode, false));
                }
                var inactiveRoots = new SortedSet<string>();
                var activeRoots = new SortedSet<string>();
                while (queue.Count > 0)
                {
                    var (ele, isNodeActive) = queue.Dequeue();
                    Run.InputOutput.Log($"Current element: {ele}");
                    Run.InputOutput.Log($"Found one node in tree: {isNodeActive}");
                    if (isNodeActive)
                    {
                        activeRoots.Add(ele);
                        if (!IsNodeRooted(ele))
                        {
                            // Never access the Children dictionary directly to get the parent; use the Parent dictionary instead.
                            string nextNode = Parent[ele];
                            queue.Enqueue((nextNode, true));
                        }
                    }
                    else
                    {
                        // The string overload of GetElement looks up by unique ID and returns null
                        // when the element is not in the document.
                        Element element = doc.GetElement(ele);
                        if (element == null)
                        {
                            Run.InputOutput.Log("Element is null");
                            if (IsNodeRooted(ele))
                            {
                                inactiveRoots.Add(ele);
                            }
                            else
                            {
                                string nextNode = Parent[ele];
                                // A missing non-root is recorded inactive, and its parent is then
                                // checked with the same false flag.
                                inactiveRoots.Add(ele);
                                queue.Enqueue((nextNode, false));
                            }
                        }
                        else
                        {
                            Run.InputOutput.Log("Element is not null");
                            if (!IsNodeRooted(ele))
                            {
                                string nextNode = Parent[ele];
                                queue.Enqueue((nextNode, true));
                            }
                            else
                            {
                                activeRoots.Add(ele);
                            }
                        }
                    }
                }
                return (inactiveRoots, activeRoots);
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in QueryStatus: {ex.StackTrace}");
                Run.InputOutput.Log($"Error in QueryStatus: {ex.Message}");
                throw new Exception($"Error in QueryStatus: {ex.Message}");
            }
        }
        /// <summary>
        /// Collects, depth first, the element itself if doc has it and then each descendant's
        /// present elements in sorted child order. Missing nodes are skipped, but their subtrees
        /// are still searched. For A with children {B, C}, B with child D, and B absent from doc,
        /// the result is [A, D, C]. A blank UID or a null doc gives an empty list.
        /// </summary>
        public List<Element> GetChildrenElementPresentInDocument(string elementUid, Document doc)
        {
            try
            {
                var sequence = new List<Element>();

                if (string.IsNullOrWhiteSpace(elementUid) || doc == null)
                {
                    return sequence;
                }

                // include the element itself if present
                Element self = doc.GetElement(elementUid);
                if (self != null)
                {
                    sequence.Add(self);
                }

                if (Children.TryGetValue(elementUid, out SortedSet<string> childIds) && childIds.Count > 0)
                {
                    foreach (string childId in childIds)
                    {
                        if (string.IsNullOrWhiteSpace(childId))
                            continue;

                        // avoid self-referential recursion if data is malformed
                        if (childId == elementUid)
                        {
                            Element childSelf = doc.GetElement(childId);
                            if (childSelf != null)
                            {
                                sequence.Add(childSelf);
                            }
                            continue;
                        }

                        var childElements = GetChildrenElementPresentInDocument(childId, doc);
                        if (childElements.Count > 0)
                        {
                            sequence.AddRange(childElements);
                        }
                    }
                }

                return sequence;
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in GetChildrenElementPresentInDocument: {ex.StackTrace}");
                Run.InputOutput.Log($"Error in GetChildrenElementPresentInDocument: {ex.Message}");
                throw new Exception($"Error in GetChildrenElementPresentInDocument: {ex.Message}");
            }
        }
        /// <summary>
        /// Same test as NodeHasChildren, without logging: a node whose children were pruned keeps
        /// an empty set and returns false.
        /// </summary>
        public bool DidItAtAnyPointOfTimeHadChildren(string elementUid)
        {
            try
            {
                if (Children.TryGetValue(elementUid, out SortedSet<string> count))
                {
                    return count.Count > 0;
                }
                return false;
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in DidItAtAnyPointOfTimeHadChildren: {ex.StackTrace}");
                Run.InputOutput.Log($"Error in DidItAtAnyPointOfTimeHadChildren: {ex.Message}");
                throw new Exception($"Error in DidItAtAnyPointOfTimeHadChildren: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the node itself if it has children, otherwise the topmost ancestor reached
        /// through Parent. A node with no parent, or a blank UID, gives "-1". For C under B under
        /// root A: C has no children, so the walk goes to B, then A, stops because A's parent is
        /// "-1", and returns A. B itself, having children, returns B.
        /// </summary>
        public string GetUltimateParent(string elementUid)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(elementUid))
                {
                    return "-1";
                }

                // If the element itself has children, it's considered the ultimate parent
                if (Children.TryGetValue(elementUid, out SortedSet<string> childIds) && childIds.Count > 0)
                {
                    return elementUid;
                }

                // Walk up the chain using Parent map until there is no parent (-1)
                string current = Parent.ContainsKey(elementUid) ? Parent[elementUid] : "-1";
                // visited ends the loop if the Parent chain revisits a node, and the repeated node
                // is returned.
                var visited = new HashSet<string>();
                while (current != "-1" && !visited.Contains(current))
                {
                    visited.Add(current);
                    string next = Parent.ContainsKey(current) ? Parent[current] : "-1";
                    // Stopping before stepping onto "-1" keeps current at the topmost real
                    // ancestor rather than the root marker.
                    if (next == "-1")
                    {
                        break;
                    }
                    current = next;
                }

                // If current is "-1" we didn't find a parent, but if we have a parent, return it
                return current;
            }
            catch (Exception ex)
            {
                Run.InputOutput.Log($"Error in GetUltimateParent: {ex.StackTrace}");
                Run.InputOutput.Log($"Error in GetUltimateParent: {ex.Message}");
                throw new Exception($"Error in GetUltimateParent: {ex.Message}");
            }

        }

    }
}
