/*
 * Tracks how virtual elements are split into child pieces and which Revit element each piece maps
 * to, then checks a Revit document for clash pairs that were reported as resolved but still
 * intersect. The constructor seeds the id and orientation maps from GlobalData and collects the
 * resolved pairs from the bending systems. SplitElement and AddChildElement then grow a
 * parent-to-children tree. VerifyClashesSolved and GetFinalChange walk that tree down to its
 * leaves. The four private collections are shared state, so construction must come before any
 * splitting, and splitting before verification or reading the final change.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.ApplicationServices;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Run;

namespace DataStructure;

public class VerifyClashesSolve
{
    public VerifyClashesSolve(List<BendingSystem> bendingSystem)
    {
        try
        {
            // The constructor throws, after logging, when no resolved pair is collected, so an
            // instance always starts with at least one pair to verify.
            InputOutput.LogHubarocCore($"********************BEnding****");
            // GlobalData.Coordinates and GlobalData.Orientation are read only while
            // GlobalData.Gate is held.
            lock (GlobalData.Gate)
            {
                foreach (var item68 in GlobalData.Coordinates)
                {
                    // A root virtual id starts out as its own Revit id, so GetRevitId works on
                    // unsplit elements without any split having happened.
                    ConvertVirtualToRevit.Add(item68.Key, item68.Key);
                    var w = new Cuboid(item68.Value["MinX"], item68.Value["MinY"], item68.Value["MinZ"],
                        item68.Value["MaxX"], item68.Value["MaxY"], item68.Value["MaxZ"], "12345");
                    // Only keys with a non-null orientation get one here; GetOrientation throws
                    // for the others.
                    if (GlobalData.Orientation.TryGetValue(item68.Key, out var orientation) && orientation != null)
                        AddOrientation(item68.Key, orientation);
                }
            }

            foreach (var bending in bendingSystem)
            {
                InputOutput.Log($"Count of clashes resolved is {bending.clashesResolved.Count}");
                foreach (var item71 in bending.clashesResolved)
                {
                    var item1id = item71.Item1;
                    var item2id = item71.Item2;
                    // Everything from the first underscore on is cut off, so a child id such as
                    // "123_1_2" is recorded as its root "123" and the pair is checked against the
                    // whole split tree later.
                    if (item1id.Contains("_")) item1id = item1id.Substring(0, item1id.IndexOf("_"));

                    if (item2id.Contains("_")) item2id = item2id.Substring(0, item2id.IndexOf("_"));

                    // Pairs are unordered: if ("A","B") is already stored, a later ("B","A") is
                    // skipped, so each clash is verified once.
                    if (!ClashesResolved.TryGetValue((item1id, item2id), out _) &&
                        !ClashesResolved.TryGetValue((item2id, item1id), out _))
                        ClashesResolved.Add((item1id, item2id));
                }
            }

            if (ClashesResolved.Count == 0)
            {
                InputOutput.Log("No clashes resolved");
                throw new Exception("No clashes resolved");
            }
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while initializing VerifyClashesSolve: " + e.Message);
            // A bare throw keeps the original stack trace for the caller.
            throw;
        }
    }

    /// <summary>
    /// Unordered pairs of root virtual ids whose clash a bending system reports as resolved.
    /// </summary>
    private HashSet<(string, string)> ClashesResolved { get; set; } = new();
    /// <summary>
    /// Maps a virtual id to a Revit id; roots map to themselves and split children map to the id of
    /// their cuboid piece.
    /// </summary>
    private Dictionary<string, string> ConvertVirtualToRevit { get; set; } = new();
    /// <summary>
    /// Maps a split parent to its two children; leaf ids have no entry.
    /// </summary>
    private Dictionary<string, List<string>> ChildElement { get; set; } = new();
    /// <summary>
    /// Maps a virtual id to the axis string ("X", "Y" or "Z") that SplitElement switches on.
    /// </summary>
    private Dictionary<string, string> virtualElementOrientation { get; set; } = new();

    public void SplitElement(string virtualId, Cuboid e1, Cuboid e2, string orientation)
    {
        try
        {
            // Children are named by suffix, which DoesParentExist and ElementIsRootElement depend
            // on: splitting "7" gives "7_1" and "7_2", and splitting "7_1" again gives "7_1_1" and
            // "7_1_2".
            var childId1 = virtualId + "_1";
            var childId2 = virtualId + "_2";
            // Splitting the same id twice already fails here, because the children's orientations
            // are in the dictionary and Add throws on a duplicate key.
            AddOrientation(childId1, orientation);
            AddOrientation(childId2, orientation);
            InputOutput.Log("Revit ID is " + e1.Id + " and " + e2.Id);
            if (ChildElement.TryGetValue(virtualId, out var ch))
                throw new Exception("Not possible as one element can be only cut once");
            ChildElement.Add(virtualId, new List<string> { childId1, childId2 });
            InputOutput.Log("Added child element to the dictionary");
            // "_1" always gets the piece with the lower minimum on the split axis: with "X",
            // e1.MinX = 500 and e2.MinX = 200, "7_1" maps to e2.Id. When the minimums are equal,
            // "_1" also gets e2.
            switch (orientation)
            {
                case "X":
                    if (e1.MinX < e2.MinX)
                    {
                        ConvertVirtualToRevit.Add(childId1, e1.Id);
                        ConvertVirtualToRevit.Add(childId2, e2.Id);
                    }
                    else
                    {
                        ConvertVirtualToRevit.Add(childId1, e2.Id);
                        ConvertVirtualToRevit.Add(childId2, e1.Id);
                    }

                    break;
                case "Y":
                    if (e1.MinY < e2.MinY)
                    {
                        ConvertVirtualToRevit.Add(childId1, e1.Id);
                        ConvertVirtualToRevit.Add(childId2, e2.Id);
                    }
                    else
                    {
                        ConvertVirtualToRevit.Add(childId1, e2.Id);
                        ConvertVirtualToRevit.Add(childId2, e1.Id);
                    }

                    break;
                case "Z":
                    if (e1.MinZ < e2.MinZ)
                    {
                        ConvertVirtualToRevit.Add(childId1, e1.Id);
                        ConvertVirtualToRevit.Add(childId2, e2.Id);
                    }
                    else
                    {
                        ConvertVirtualToRevit.Add(childId1, e2.Id);
                        ConvertVirtualToRevit.Add(childId2, e1.Id);
                    }

                    break;
                // By this point the orientations and the ChildElement entry are already recorded,
                // and they stay in place when this throws.
                default:
                    throw new Exception("Invalid orientation");
            }

            InputOutput.Log($"Element split is {virtualId} to {childId1} and {childId2}");
            InputOutput.Log(childId1 + "-> " + GetRevitId(childId1));
            InputOutput.Log(childId2 + "-> " + GetRevitId(childId2));
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while splitting element: " + e.Message);
            // The exception is rebuilt from the message alone, so callers see neither the inner
            // exception nor its type.
            throw new Exception("Error while splitting element: " + e.Message);
        }
    }

    /// <summary>
    /// Returns null for an id that has no mapping and throws only for a null id; callers such as
    /// GetFinalChange test for that null.
    /// </summary>
    public string GetRevitId(string virtualId)
    {
        try
        {
            if (virtualId == null) throw new Exception("Virtual ID is null");
            if (ConvertVirtualToRevit.TryGetValue(virtualId, out var revitId)) return revitId;
            return null;
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while getting Revit ID: " + e.Message);
            throw new Exception("Virtual ID not found in the mapping");
        }
    }

    /// <summary>
    /// Revit reports bounding boxes in feet, and 304.8 converts them to millimetres. For example, a
    /// Min.X of 1.0 becomes 304.8. Passing null to get_BoundingBox asks for the model box rather
    /// than a view's.
    /// </summary>
    public Cuboid GetRevitCuboid(string revitId, Document doc)
    {
        try
        {
            if (revitId == null) throw new Exception("Revit ID is null");
            if (doc == null) throw new Exception("Document is null");
            var boundingBox = doc.GetElement(revitId).get_BoundingBox(null);
            var c = new Cuboid(boundingBox.Min.X * 304.8, boundingBox.Min.Y * 304.8, boundingBox.Min.Z * 304.8,
                boundingBox.Max.X * 304.8, boundingBox.Max.Y * 304.8, boundingBox.Max.Z * 304.8, revitId);
            return c;
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while getting revit cuboid: of revit id: " + revitId + " " + e.Message);
            // Any failure, such as an unknown id or an element without a bounding box, is logged
            // and turned into null; VerifyClashesSolved skips those pairs.
            return null;
        }
    }

    public List<ClashPair> VerifyClashesSolved(Document doc)
    {
        try
        {
            var revitClashesRemaining = new List<ClashPair>();
            InputOutput.Log($"count of clashes resolved is {ClashesResolved.Count}");
            // Each resolved pair is expanded to its leaves on both sides and every leaf is tested
            // against every leaf: if "A" was split into "A_1" and "A_2" and "B" was not split, two
            // pairs are checked.
            foreach (var item70 in ClashesResolved)
            {
                var item1child = GetFinalChildrenElements(item70.Item1);
                var item2child = GetFinalChildrenElements(item70.Item2);
                InputOutput.Log(
                    $"count of first element is {item1child.Count} and count of second element is {item2child.Count}");
                foreach (var item1 in item1child)
                foreach (var item2 in item2child)
                {
                    var item1revitid = GetRevitId(item1);
                    var item2revitid = GetRevitId(item2);
                    // A pair is also skipped when BendExecutors.CheckCorrectFile rejects either
                    // leaf for this document.
                    if (!BendExecutors.CheckCorrectFile(item1, this, doc) ||
                        !BendExecutors.CheckCorrectFile(item2, this, doc)) continue;
                    var item1cuboid = GetRevitCuboid(item1revitid, doc);
                    var item2cuboid = GetRevitCuboid(item2revitid, doc);
                    if (item1cuboid == null || item2cuboid == null ||
                        !item1cuboid.IntersectsWithZeroTolerance(item2cuboid)) continue;
                    InputOutput.Log("FOUND YOU CHEEKY BASTARD");
                    InputOutput.Log("Original Clash was : " + item70.Item1 + " " + item70.Item2);
                    InputOutput.Log("Clashes not resolved: " + item1 + " " + item2);
                    InputOutput.Log("Revit id are " + item1revitid + " and " + item2revitid);
                    InputOutput.Log(
                        $"Cuboid1 is {item1cuboid.MinX} {item1cuboid.MinY} {item1cuboid.MinZ} {item1cuboid.MaxX} {item1cuboid.MaxY} {item1cuboid.MaxZ}");
                    InputOutput.Log(
                        $"Cuboid2 is {item2cuboid.MinX} {item2cuboid.MinY} {item2cuboid.MinZ} {item2cuboid.MaxX} {item2cuboid.MaxY} {item2cuboid.MaxZ}");
                    // Only pairs whose Revit boxes still intersect with zero tolerance are
                    // returned, as both virtual and Revit ids; an empty list means every recorded
                    // clash is gone.
                    revitClashesRemaining.Add(new ClashPair(item1, item2, item1revitid, item2revitid));
                }
            }

            return revitClashesRemaining;
        }
        catch (Exception e)
        {
            throw new Exception("Error while verifying clashes solved: " + e.Message);
        }
    }

    /// <summary>
    /// Recurses depth-first and keeps child order. With A→[A_1, A_2] and A_1→[A_1_1, A_1_2], A
    /// yields [A_1_1, A_1_2, A_2]. An id that was never split yields a list holding only itself.
    /// </summary>
    public List<string> GetFinalChildrenElements(string parentId)
    {
        try
        {
            var childs = new List<string>();
            if (ChildElement.TryGetValue(parentId, out var child))
            {
                foreach (var c in child) childs.AddRange(GetFinalChildrenElements(c));
            }
            else
            {
                childs.Add(parentId);
            }

            return childs;
        }
        catch (Exception)
        {
            throw;
        }
    }

    public void AddOrientation(string virtualId, string orientation)
    {
        try
        {
            if (virtualId == null) throw new Exception("Virtual ID is null");
            if (orientation == null) throw new Exception("Orientation is null");
            // Dictionary.Add throws on an id that already has an orientation, and the catch wraps
            // that into a new exception.
            virtualElementOrientation.Add(virtualId, orientation);
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while adding orientation: of vid: " + virtualId + " " + e.Message);
            throw new Exception("Error while adding orientation: " + e.Message);
        }
    }

    public string GetOrientation(string virtualId)
    {
        try
        {
            if (virtualElementOrientation.TryGetValue(virtualId, out var orientation)) return orientation;
            throw new Exception("Orientation not found in the mapping");
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while getting orientation: " + e.Message);
            throw new Exception("Orientation not found in the mapping");
        }
    }

    public bool DoesParentExist(string vid)
    {
        try
        {
            // Strips one trailing "_1" or "_2": "12_1" is looked up as "12", and an id without a
            // suffix is looked up as itself. Only the orientation map is consulted, not
            // ChildElement.
            if (vid.EndsWith("_1") || vid.EndsWith("_2")) vid = vid.Substring(0, vid.Length - 2);
            if (virtualElementOrientation.TryGetValue(vid, out var val))
                return true;
            return false;
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while checking if parent exists: " + e.Message);
            throw new Exception("Error while checking if parent exists: " + e.Message);
        }
    }

    private bool ElementIsRootElement(string virtualId)
    {
        try
        {
            // Root status comes from the suffix alone, so an original id that happens to end in
            // "_1" or "_2" counts as a child.
            if (virtualId.EndsWith("_1") || virtualId.EndsWith("_2")) return false;

            return true;
        }
        catch (Exception e)
        {
            throw new Exception("Error while checking if element is root element: " + e.Message);
        }
    }

    //<OriginalElemenmt(virtual), <ChildElementIds> (revit ids)>
    public Dictionary<string, List<string>> GetFinalChange()
    {
        try
        {
            // Only root ids that were split become keys; elements never split are absent from the
            // result.
            var changeDone = new Dictionary<string, List<string>>();
            foreach (var item75 in ChildElement)
            {
                var k = item75.Key;
                if (ElementIsRootElement(k))
                    changeDone.Add(k, new List<string>());
            }

            foreach (var item76 in changeDone)
            {
                var parentId = item76.Key;
                var children = GetFinalChildrenElements(parentId);
                foreach (var child in children)
                {
                    var ch = GetRevitId(child);
                    InputOutput.Log("Adding child " + ch + " to original elementt " + parentId);
                    // A leaf without a Revit mapping is reported through InputOutput.Error and
                    // left out, so a parent's list can be shorter than its leaf count.
                    if (ch == null)
                        InputOutput.Error("Revit ID is null for child " + child + " of " + parentId);
                    else
                        changeDone[parentId].Add(ch);
                }
            }

            return changeDone;
        }
        catch (Exception e)
        {
            throw new Exception("Error while getting final change: " + e.Message);
        }
    }

    public void AddChildElement(string virtualId, string childElementId)
    {
        try
        {
            // Blank ids are ignored without logging, and other errors are logged and swallowed, so
            // this method never throws to its caller.
            if (string.IsNullOrWhiteSpace(virtualId) || string.IsNullOrWhiteSpace(childElementId))
                return;

            // A child that has no mapping yet maps to itself, which lets GetRevitId and
            // GetFinalChange resolve it like a root.
            if (!ConvertVirtualToRevit.ContainsKey(childElementId))
                ConvertVirtualToRevit[childElementId] = childElementId;

            // Unlike SplitElement, this allows any number of children per parent and skips ids
            // already in the list, so repeated calls with the same child are harmless.
            if (!ChildElement.TryGetValue(virtualId, out var children))
            {
                ChildElement.Add(virtualId, new List<string> { childElementId });
            }
            else if (!children.Contains(childElementId))
            {
                children.Add(childElementId);
            }

            if (!ConvertVirtualToRevit.TryGetValue(childElementId, out _))
                ConvertVirtualToRevit.Add(childElementId, childElementId);
        }
        catch (Exception e)
        {
            InputOutput.Log("Error while adding child element: " + e.Message);
        }
    }
}
