/*
 * Joins two selected MEP elements (ducts, pipes, cable trays or fittings) in a Revit model by
 * creating the missing geometry between them. A caller stores the document and both elements with
 * SetParameters and then raises the external event. Revit runs Execute, which first tries to merge
 * a gap through anchor fittings, then tries ConnectAnyPair, and, if that reports failure, runs
 * ConnectFittings followed by ConnectElementsAuto. The curve path builds a middle segment from the
 * closest connector pair and commits it, then adds an elbow at each end in a second transaction;
 * the fitting and generic paths create an elbow or a straight segment in a single transaction.
 * Every transaction gets the failure preprocessor for its document, and insulation is applied to
 * created elements only after their transactions commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.UI;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB.Electrical;
namespace Run;

 /// <summary>
 /// Revit calls Execute when the paired external event is raised, so the properties below must be
 /// filled before raising it.
 /// </summary>
 public class ConnectElementsHandler : IExternalEventHandler
 {
     /// <summary>
     /// Holds the document and the two elements that Execute reads. SetParameters fills all three
     /// together, and a null in any of them makes Execute stop with an error dialog.
     /// </summary>
     public Document _doc { get; set; }
     public Element _duct1 { get; set; }
     public Element _duct2 { get; set; }
     /// <summary>
     /// Only the gap-merge path in Execute appends to this list, and nothing in this class clears
     /// it, so it keeps entries from earlier runs.
     /// </summary>
     public List<Element> ResultElements { get; private set; } = new List<Element>();

     /// <summary>
     /// Must run before the external event is raised; it only stores the references and validates
     /// nothing.
     /// </summary>
     public void SetParameters(Document doc, Element e1, Element e2)
     {
         _doc = doc;
         _duct1 = e1;
         _duct2 = e2;
     }

     /// <summary>
     /// Tries the connection strategies from most specific to most general and stops at the first
     /// that reports success; an exception from any of them ends in the single error dialog at the
     /// bottom.
     /// </summary>
     public void Execute(UIApplication app)
     {
        try
            {
                // The first dialog only says whether the document is the missing piece; the second
                // gives the general error.
                if(_doc == null || _duct1 == null || _duct2 == null)
                {
                    TaskDialog.Show("Debug",_doc == null ? "Doc is null" : "Doc is not null");
                    TaskDialog.Show("Error","Invalid input for connection. Ensure both elements are properly selected.");
                    return;
                }
                // As an out value, gapContext is assigned even when TryResolveGapMergeContext
                // returns false, which is why it is checked for null further down.
                MepAutoConnectUtils.GapMergeContext gapContext;
                // All four conditions must hold in order: the context resolves, the segments are
                // aligned, the merge succeeds and the returned element is still valid. Any failure
                // falls through to the other strategies.
                if (MepAutoConnectUtils.TryResolveGapMergeContext(_doc, _duct1, _duct2, out gapContext)
                    && gapContext.AreAligned
                    && MepAutoConnectUtils.TryMergeGapThroughAnchors(_doc, gapContext, out Element mergedElement)
                    && mergedElement != null && mergedElement.IsValidObject)
                {
                    ResultElements.Add(mergedElement);
                    TaskDialog.Show("Auto Connect", "Gap segments merged into one element through anchor fittings.");
                    return;
                }
                // A resolved but misaligned gap is only logged, so its reason reaches the log
                // while the other strategies still run.
                if (gapContext != null && !gapContext.AreAligned)
                {
                    InputOutput.Log("Gap merge skipped: " + gapContext.AlignmentMessage);
                }
                // ConnectAnyPair returns false both when nothing was built and when it caught an
                // exception, so the fallbacks run in either case.
                if (!ConnectAnyPair(_doc, _duct1, _duct2))
                {
                    // Fallback to fitting-specific logic when possible
                    ConnectFittings(_doc, _duct1, _duct2, false);
                    // Runs whether or not ConnectFittings created anything, since ConnectFittings
                    // returns no result to test.
                    ConnectElementsAuto(_doc, _duct1, _duct2);
                }
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Error", "An error occurred: " + ex.Message);
            }
    }

     /// <summary>
     /// Supplies the name Revit reports for this handler.
     /// </summary>
     public string GetName()
     {
         return "ConnectElementsHandler";
     }

    /// <summary>
    /// Bridges two MEP curves. It finds their closest connector pair, creates a straight segment of
    /// the first element's type between them and commits it, then opens a second transaction to add
    /// an elbow where the new segment meets each original. Because the first commit happens before
    /// the elbows, an elbow failure still leaves the middle segment in the model and in the
    /// returned list. An empty list comes back when no pair is found, the connector types differ,
    /// the element kind is unsupported or an exception is caught.
    /// </summary>
    public static List<Element> ConnectElementsAuto(Document doc, Element duct1, Element duct2)
    {
        List<Element> elbowElements = new List<Element>();
        Transaction transaction = new Transaction(doc, "Auto Connect Ducts1");
        SetupFailureHandling(transaction, doc);

        transaction.Start();
        try
        {
            // The ArgumentException is caught at the end of this method, so the caller receives an
            // empty list rather than the exception.
            if(duct1 == null || duct2 == null)
            {
                SafeRollBack(transaction);
                throw new ArgumentException("Invalid Id");
            }
            // This overload throws for null elements and returns a (null, null) pair when either
            // element is not an MEPCurve or has no physical connectors.
            var closestConnectors = FindClosestConnectors(doc, duct1, duct2);
            if (closestConnectors.Item1 == null || closestConnectors.Item2 == null)
            {   
                SafeRollBack(transaction);
                return elbowElements; 
            }
            else{
                // Continue with connection logic
                Connector connected = closestConnectors.Item1;
                // connected comes from duct1 and connectee from duct2, so the new segment starts
                // at duct1's connector and ends at duct2's.
                Connector connectee = closestConnectors.Item2;
                Duct dt = null;
                Pipe p = null;
                // At most one of these three gets set, by the branch that matches duct1's class.
                CableTray tray = null;

                // ConnectorType is compared here, not Domain. For example, an end connector paired
                // with a curve connector skips every branch and reaches the rollback at the end,
                // which returns an empty list.
                if(connected.ConnectorType == connectee.ConnectorType)
                {
                    if(duct1 is Duct)
                    {
                        // getlevel may create a level at elevation 0 when duct1 has no valid
                        // level, so it must run while this transaction is open.
                        Level level = getlevel(doc, duct1.LevelId);
                        // The new duct uses duct1's type and is attached to both chosen
                        // connectors, so it spans the gap between the originals.
                        dt = Duct.Create(doc, duct1.GetTypeId(), level.Id, connected, connectee);
                        if(dt!=null && dt.IsValidObject)
                        {
                            elbowElements.Add(dt);
                        }
                        // Committing here keeps the middle duct even if an elbow step below fails,
                        // because a failure there rolls back only the second transaction.
                        transaction.Commit();
                        Transaction transaction1 = new Transaction(doc, "Auto Connect Ducts2");
                        SetupFailureHandling(transaction1, doc);
                        transaction1.Start();
                        InputOutput.Log("Element is a duct.");
                        Element e = null;
                        Element e1 = null;

                        try
                        {
                            // CreateElbow searches the closest connectors between the new duct and
                            // duct1, placing the elbow at the joint nearest duct1. It returns null
                            // rather than throwing when the fitting call itself fails.
                            e = CreateElbow(doc, dt, duct1);
                        }
                        catch (Exception ex1)
                        {
                            // Reached when CreateElbow throws, for example from its connector
                            // search or when no pair was found. The elbow step is undone, but the
                            // middle duct stays committed.
                            InputOutput.Log(ex1.Message.ToString());
                            if(dt.IsValidObject)
                            {
                                elbowElements.Add(dt);
                            }
                            SafeRollBack(transaction1);
                            return elbowElements;
                        }

                        

                        try
                        {
                            e1 = CreateElbow(doc, dt, duct2);
                        }
                        catch (Exception ex1)
                        {
                            InputOutput.Log(ex1.Message.ToString());
                            if(dt.IsValidObject)
                            {
                                elbowElements.Add(dt);
                            }
                            SafeRollBack(transaction1);
                            return elbowElements;
                        }


                        // These append in path order (first elbow, duct, second elbow) after the
                        // duct entry that was added before the first commit.
                        if (e != null)
                        {
                            elbowElements.Add(e);
                        }
                        if (dt != null)
                        {
                            elbowElements.Add(dt);
                        }
                        if (e1 != null)
                        {
                            elbowElements.Add(e1);
                        }

                        transaction1.Commit();

                        // Insulation is applied only after transaction1 commits, and only while
                        // the duct still exists.
                        if (dt != null && dt.IsValidObject)
                        {
                            IEnumerable<Element> connectedSources = MepInsulationUtils.BuildConnectedNetworkSources(duct1, duct2);
                            MepInsulationUtils.TryApplyAutoConnectInsulationToCreatedElements(doc, connectedSources, dt, e, e1);
                        }

                        

                        return elbowElements;
                    }
                    else if(duct1 is Pipe)
                    {
                        Level level = getlevel(doc, duct1.LevelId);
                        // Unlike the duct branch, the network sources are collected here before
                        // the pipe is created.
                        IEnumerable<Element> connectedSources = MepInsulationUtils.BuildConnectedNetworkSources(duct1, duct2);
                        p = Pipe.Create(doc, duct1.GetTypeId(), level.Id, connected, connectee);
                        if(p.IsValidObject)
                        {
                            elbowElements.Add(p);
                        }
                        transaction.Commit();

                        Transaction transaction1 = new Transaction(doc, "Auto Connect Ducts2");
                        SetupFailureHandling(transaction1, doc);
                        transaction1.Start();
                        InputOutput.Log("Element is a pipe.");
                        Element ee = null;
                        Element ee1 = null;

                        try
                        {
                            ee = CreateElbow(doc, p, duct1);
                        }
                        catch (Exception ex1)
                        {
                            // As in the duct branch, the committed pipe stays in the model; the
                            // returned list holds only the pipe entry added before the first
                            // commit.
                            InputOutput.Log(ex1.Message.ToString());
                            InputOutput.Log("here1");
                            SafeRollBack(transaction1);
                            return elbowElements;
                        }

                        InputOutput.Log("here2");


                        try
                        {
                            ee1 = CreateElbow(doc, p, duct2);
                        }
                        catch (Exception ex1)
                        {
                            InputOutput.Log(ex1.Message.ToString());
                            InputOutput.Log("here3");
                            SafeRollBack(transaction1);
                            return elbowElements;
                        }

                        // Remove the last entry (the pipe added above)
                        elbowElements.RemoveAt(elbowElements.Count() - 1);
                        
                        
                        // Then add the elbows and pipe
                        if (ee != null)
                        {
                            elbowElements.Add(ee);
                        }
                        if (p != null)
                        {
                            elbowElements.Add(p);
                        }
                        if (ee1 != null)
                        {
                            elbowElements.Add(ee1);
                        }

                        transaction1.Commit();

                        if (p != null && p.IsValidObject)
                        {
                            
                            MepInsulationUtils.TryApplyAutoConnectInsulationToCreatedElements(doc, connectedSources, p, ee, ee1);
                        }

                        return elbowElements;
                        
                    }
                    else if(duct1 is CableTray)
                    {
                        // The tray is created from the two connector origins rather than from the
                        // connectors themselves, so this call does not attach it; the elbows
                        // created later join its ends.
                        Level level = getlevel(doc, duct1.LevelId);
                        tray = CableTray.Create(doc, duct1.GetTypeId(), connected.Origin, connectee.Origin, level.Id);
                        // Width and Height are copied by parameter name from duct1 only, each only
                        // when both elements expose it, and duct2's size is not consulted.
                        Parameter width = duct1.LookupParameter("Width");
                        Parameter width2 = tray.LookupParameter("Width");
                        if(width != null && width2 != null)
                        {
                            width2.Set(width.AsDouble());
                        }
                        Parameter height = duct1.LookupParameter("Height");
                        Parameter height2 = tray.LookupParameter("Height");
                        if(height != null && height2 != null)
                        {
                            height2.Set(height.AsDouble());
                        }
                        if(tray.IsValidObject)
                        {
                            InputOutput.Log("Middle Tray is a valid object");
                            elbowElements.Add(tray);
                        }
                        // The tray and its copied sizes are committed before the elbow
                        // transaction, the same as in the duct branch.
                        transaction.Commit();

                        Transaction transaction1 = new Transaction(doc, "Auto Connect Cable Trays");
                        SetupFailureHandling(transaction1, doc);
                        transaction1.Start();
                        InputOutput.Log("Connecting cable trays.");
                        
                        Element e = null;
                        Element e1 = null;

                        try
                        {
                            e = CreateElbow(doc, tray, duct1);
                        }
                        catch (Exception ex1)
                        {
                            InputOutput.Log("Error while creating elbow " + ex1.Message.ToString());
                            if(tray.IsValidObject)
                            {
                                elbowElements.Add(tray);
                            }
                            SafeRollBack(transaction1);
                            return elbowElements;
                        }
                        try
                        {
                            e1 = CreateElbow(doc, tray, duct2);
                        }
                        catch (Exception ex1)
                        {
                            InputOutput.Log(ex1.Message.ToString());
                            if(tray.IsValidObject)
                            {
                                elbowElements.Add(tray);
                            }
                            SafeRollBack(transaction1);
                            return elbowElements;
                        }
                        // Unlike the duct and pipe branches, no insulation step follows on the
                        // tray path.
                        if (e != null)
                        {
                            elbowElements.Add(e);
                        }
                        if (tray != null)
                        {
                            elbowElements.Add(tray);
                        }
                        if (e1 != null)
                        {
                            elbowElements.Add(e1);
                        }

                        transaction1.Commit();
                        return elbowElements;
                    }
                    else
                    {
                        // Any other MEP curve kind rolls back and throws, and the catch below
                        // turns that into an empty list.
                        SafeRollBack(transaction);
                        throw new Exception("Element is neither duct nor pipe.");
                    }
                }
            }
        }
        catch(Exception ex)
        {
            InputOutput.Log(ex.Message.ToString());
        }
        // Reached after a caught exception or when the connector types differ; SafeRollBack acts
        // only on a started transaction.
        SafeRollBack(transaction);
        return new List<Element>();
    }

    /// <summary>
    /// Attaches the preprocessor that FailureTrackingPreprocessor.GetInstance returns for this
    /// document, so failures raised while the transaction commits go through it. The modified
    /// options are written back with SetFailureHandlingOptions, and this must happen before Commit.
    /// </summary>
    public static void SetupFailureHandling(Transaction trans, Document doc)
    {
        FailureHandlingOptions failOptions = trans.GetFailureHandlingOptions();
        
        var failureProcessor = FailureTrackingPreprocessor.GetInstance(doc);
        
        // Set the failure preprocessor
        failOptions.SetFailuresPreprocessor(failureProcessor);
        trans.SetFailureHandlingOptions(failOptions);
    }

    /// <summary>
    /// Lets error paths roll back without checking state first; a null or unstarted transaction is
    /// ignored.
    /// </summary>
    public static void SafeRollBack(Transaction trans)
    {
        if(trans != null && trans.HasStarted())
        {
            trans.RollBack();
        }
    }

    

    /// <summary>
    /// Searches every connector pair of two MEP curves by brute force and keeps the pair with the
    /// smallest GetDistance. A non-curve element contributes no connectors, so the result is then
    /// (null, null); the tuple itself is never null. The comparison is strict, so on a tie the
    /// first pair found wins. For example, if the four distances come out 5, 3, 3 and 8, the pair
    /// giving the first 3 is returned.
    /// </summary>
    public static Tuple<Connector, Connector> FindClosestConnectors(Document doc, Element duct1, Element duct2)
    {
        
        if (duct1 == null || duct2 == null)
        {
            throw new InvalidOperationException("One or both of the elements could not be found.");
            
        }
        IList<Connector> allConnectors1 = new List<Connector>();
        IList<Connector> allConnectors2 = new List<Connector> ();
        if (duct1 is MEPCurve mepCurve)
        {
            allConnectors1 = MepConnectorUtils.GetPhysicalConnectors(mepCurve);
           
        }

        if(duct2 is MEPCurve mepCurve1)
        {
            allConnectors2 = MepConnectorUtils.GetPhysicalConnectors(mepCurve1);
        }

        else
        {
            // Only a non-curve second element is logged; a non-curve first element silently yields
            // no connectors.
            InputOutput.Log("Error: The selected element does not support MEPModel curve.");
        }

        InputOutput.Log(allConnectors1.Count.ToString() + ", " + allConnectors2.Count.ToString());

        double closestDistance = double.MaxValue;
        Tuple<Connector, Connector> closestConnectors = new Tuple<Connector, Connector>(null, null);
        
        // The two logging loops record only connectors whose origin can be read, and they do not
        // affect the search.
        InputOutput.Log("Connectors 1 are : ");
        foreach (Connector c in allConnectors1)
        {
            XYZ origin;
            if (MepConnectorUtils.TryGetOrigin(c, out origin))
            {
                InputOutput.Log(c.ConnectorType.ToString() + " " + origin.ToString());
            }
        }

        InputOutput.Log("Connectors 2 are : ");
        foreach (Connector c1 in allConnectors2)
        {
            XYZ origin;
            if (MepConnectorUtils.TryGetOrigin(c1, out origin))
            {
                InputOutput.Log(c1.ConnectorType.ToString() + " " + origin.ToString());
            }
        }

        // Find the closest pair of connectors
        foreach (Connector c1 in allConnectors1)
        {
            foreach (Connector c2 in allConnectors2)
            {
                double distance = GetDistance(c1, c2);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestConnectors = new Tuple<Connector, Connector>(c1, c2);
                }
            }
        }

        // Log the final closest connectors
        if (closestConnectors.Item1 != null && closestConnectors.Item2 != null)
        {
            XYZ origin1, origin2;
            if (MepConnectorUtils.TryGetOrigin(closestConnectors.Item1, out origin1) && MepConnectorUtils.TryGetOrigin(closestConnectors.Item2, out origin2))
            {
                InputOutput.Log("Closest connectors found: " + closestConnectors.Item1.ConnectorType.ToString() + " and " + closestConnectors.Item2.ConnectorType.ToString());
                InputOutput.Log(origin1.ToString() + " and " + origin2.ToString());
            }
        }

        return closestConnectors;
    }

    /// <summary>
    /// CreateElbow calls this overload; its search and logging match the three-argument overload
    /// above step for step.
    /// </summary>
    public static Tuple<Connector, Connector> FindClosestConnectors(Document doc, Element duct1, Element duct2, int id)
    {
        
        if (duct1 == null || duct2 == null)
        {
            throw new InvalidOperationException("One or both of the elements could not be found.");
            
        }
        IList<Connector> allConnectors1 = new List<Connector>();
        IList<Connector> allConnectors2 = new List<Connector> ();
        if (duct1 is MEPCurve mepCurve)
        {
            allConnectors1 = MepConnectorUtils.GetPhysicalConnectors(mepCurve);
           
        }

        if(duct2 is MEPCurve mepCurve1)
        {
            allConnectors2 = MepConnectorUtils.GetPhysicalConnectors(mepCurve1);
        }

        else
        {
            InputOutput.Log("Error: The selected element does not support MEPModel curve.");
        }

        InputOutput.Log(allConnectors1.Count.ToString() + ", " + allConnectors2.Count.ToString());

        double closestDistance = double.MaxValue;
        Tuple<Connector, Connector> closestConnectors = new Tuple<Connector, Connector>(null, null);
        
        InputOutput.Log("Connectors 1 are : ");
        foreach (Connector c in allConnectors1)
        {
            XYZ origin;
            if (MepConnectorUtils.TryGetOrigin(c, out origin))
            {
                InputOutput.Log(c.ConnectorType.ToString() + " " + origin.ToString());
            }
        }

        InputOutput.Log("Connectors 2 are : ");
        foreach (Connector c1 in allConnectors2)
        {
            XYZ origin;
            if (MepConnectorUtils.TryGetOrigin(c1, out origin))
            {
                InputOutput.Log(c1.ConnectorType.ToString() + " " + origin.ToString());
            }
        }

        // Find the closest pair of connectors
        foreach (Connector c1 in allConnectors1)
        {
            foreach (Connector c2 in allConnectors2)
            {
                double distance = GetDistance(c1, c2);
                if (distance < closestDistance)
                {
                    closestDistance = distance;
                    closestConnectors = new Tuple<Connector, Connector>(c1, c2);
                }
            }
        }

        // Log the final closest connectors
        if (closestConnectors.Item1 != null && closestConnectors.Item2 != null)
        {
            XYZ origin1, origin2;
            if (MepConnectorUtils.TryGetOrigin(closestConnectors.Item1, out origin1) && MepConnectorUtils.TryGetOrigin(closestConnectors.Item2, out origin2))
            {
                InputOutput.Log("Closest connectors found: " + closestConnectors.Item1.ConnectorType.ToString() + " and " + closestConnectors.Item2.ConnectorType.ToString());
                InputOutput.Log(origin1.ToString() + " and " + origin2.ToString());
            }
        }

        return closestConnectors;
    }

    // Calculate distance between two connectors
    private static double GetDistance(Connector c1, Connector c2)
    {
        return MepConnectorUtils.GetDistance(c1, c2);
    }

    /// <summary>
    /// Returns the level with this id, or creates a new level at elevation 0 when the id does not
    /// resolve to a Level, such as InvalidElementId. Creating a level requires an open transaction,
    /// and every such call adds another level.
    /// </summary>
    public static Level getlevel(Document doc, ElementId lvlId)
    {
        Level level = doc.GetElement(lvlId) as Level;
        if (level == null)
        {
            return Level.Create(doc, 0);
        }
        else
        {
            return level;
        }
        

    }

    /// <summary>
    /// Unlike FindClosestConnectors, this accepts any element, including family instances.
    /// </summary>
    private static IList<Connector> GetAllConnectors(Element e)
    {
        return MepConnectorUtils.GetPhysicalConnectors(e);
    }

    /// <summary>
    /// Finds the closest connector pair whose Domain matches, so a pipe connector is never paired
    /// with a duct connector. Returns (null, null) when either element has no connectors or when no
    /// pair shares a domain.
    /// </summary>
    private static Tuple<Connector, Connector> FindClosestCompatiblePair(Element a, Element b)
    {
        IList<Connector> cons1 = GetAllConnectors(a);
        IList<Connector> cons2 = GetAllConnectors(b);

        if (cons1.Count == 0 || cons2.Count == 0)
        {
            return new Tuple<Connector, Connector>(null, null);
        }

        double best = double.MaxValue;
        Connector bestA = null;
        Connector bestB = null;

        foreach (Connector c1 in cons1)
        {
            foreach (Connector c2 in cons2)
            {
                if (c1.Domain != c2.Domain)
                {
                    continue;
                }

                double d = MepConnectorUtils.GetDistance(c1, c2);
                if (d < best)
                {
                    best = d;
                    bestA = c1;
                    bestB = c2;
                }
            }
        }

        return new Tuple<Connector, Connector>(bestA, bestB);
    }

    /// <summary>
    /// Prefers a's level, then b's. If neither has one, the InvalidElementId returned makes
    /// getlevel create a level at elevation 0.
    /// </summary>
    private static ElementId GetAnyValidLevelId(Element a, Element b)
    {
        if (a != null && a.LevelId != null && a.LevelId != ElementId.InvalidElementId)
        {
            return a.LevelId;
        }
        if (b != null && b.LevelId != null && b.LevelId != ElementId.InvalidElementId)
        {
            return b.LevelId;
        }
        return ElementId.InvalidElementId;
    }

    /// <summary>
    /// Wraps NewElbowFitting so that any exception becomes false. A true result requires a non-null
    /// instance that is still valid.
    /// </summary>
    private static bool TryCreateElbow(Document doc, Connector c1, Connector c2, out FamilyInstance elbow)
    {
        elbow = null;
        try
        {
            elbow = doc.Create.NewElbowFitting(c1, c2);
            return elbow != null && elbow.IsValidObject;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Connects two elements of any kind and reports whether something was created. Two MEP curves
    /// go through ConnectElementsAuto. Otherwise it tries an elbow between the closest same-domain
    /// connectors and, if that fails, a straight pipe, duct or cable tray of the first type found
    /// in the document. Any exception, including a missing type, returns false.
    /// </summary>
    internal static bool ConnectAnyPair(Document doc, Element a, Element b)
    {
        try
        {
            // If both selections are MEPCurves, prefer the geometry-aware connector pair connector.
            if (a is MEPCurve && b is MEPCurve)
            {
                // Any non-empty list counts as success, including one holding a middle segment
                // kept after its elbows failed.
                var curveConnectResult = ConnectElementsAuto(doc, a, b);
                return curveConnectResult != null && curveConnectResult.Count > 0;
            }

            var pair = FindClosestCompatiblePair(a, b);
            Connector c1 = pair.Item1;
            Connector c2 = pair.Item2;
            if (c1 == null || c2 == null)
            {
                return false;
            }

            // The network sources are gathered before the transaction opens.
            IEnumerable<Element> connectedSources = MepInsulationUtils.BuildConnectedNetworkSources(a, b);
            ElementId createdElementId = ElementId.InvalidElementId;

            using (Transaction t = new Transaction(doc, "Connect Elements"))
            {
                SetupFailureHandling(t, doc);
                t.Start();

                bool created = false;
                // Try elbow first
                FamilyInstance elbow;
                // The elbow is tried first because it joins the connectors directly, with no type
                // or level to choose.
                if (TryCreateElbow(doc, c1, c2, out elbow))
                {
                    createdElementId = elbow.Id;
                    t.Commit();
                    created = true;
                }
                else
                {
                    // The level is only needed for a straight segment, so it is resolved after the
                    // elbow attempt fails.
                    ElementId lvlId = GetAnyValidLevelId(a, b);
                    Level level = getlevel(doc, lvlId);

                    // Domain-aware creation
                    if (c1.Domain == Domain.DomainPiping && c2.Domain == Domain.DomainPiping)
                    {
                        ElementId pipeTypeId = GetValidPipeTypeId(doc);
                        Pipe pipe = Pipe.Create(doc, pipeTypeId, level.Id, c1, c2);
                        if (pipe != null && pipe.IsValidObject)
                        {
                            createdElementId = pipe.Id;
                            t.Commit();
                            created = true;
                        }
                    }
                    else if (c1.Domain == Domain.DomainHvac && c2.Domain == Domain.DomainHvac)
                    {
                        ElementId ductTypeId = GetValidDuctTypeId(doc);
                        Duct duct = Duct.Create(doc, ductTypeId, level.Id, c1, c2);
                        if (duct != null && duct.IsValidObject)
                        {
                            createdElementId = duct.Id;
                            t.Commit();
                            created = true;
                        }
                    }
                    else if (c1.Domain == Domain.DomainCableTrayConduit && c2.Domain == Domain.DomainCableTrayConduit)
                    {
                        ElementId trayTypeId = GetValidCableTrayTypeId(doc);
                        // The tray is built from the two origins, and no dimension matching
                        // happens on this path, unlike in ConnectFittings.
                        CableTray tray = CableTray.Create(doc, trayTypeId, c1.Origin, c2.Origin, level.Id);
                        if (tray != null && tray.IsValidObject)
                        {
                            createdElementId = tray.Id;
                            t.Commit();
                            created = true;
                        }
                    }
                }

                // Covers an elbow failure followed by no segment, or an unsupported domain.
                // Rolling back also removes any level that getlevel created.
                if (!created)
                {
                    SafeRollBack(t);
                }
            }

            // Insulation runs only after a commit, on the element looked up again by its id.
            if (createdElementId == ElementId.InvalidElementId)
            {
                return false;
            }

            Element createdElement = doc.GetElement(createdElementId);
            MepInsulationUtils.TryApplyAutoConnectInsulationToCreatedElements(doc, connectedSources, createdElement);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Adds an elbow at the closest connector pair of two MEP curves and returns it. It returns
    /// null when the connector types differ or when the fitting call returns null or throws.
    /// Exceptions from the connector search, and a missing pair, are not caught here and reach the
    /// caller.
    /// </summary>
    public static Element CreateElbow(Document doc, Element duct1, Element duct2)
    {
        // Get closest connectors
        var result = FindClosestConnectors(doc, duct1, duct2, 1);

        // FindClosestConnectors never returns a null tuple, so a missing pair shows up as null
        // items instead.
        if(result == null)
        {
            InputOutput.Log("Error: No suitable connector pairs found.");
        }

        Connector c1 = result.Item1;
        Connector c2 = result.Item2;

        InputOutput.Log(c1.ConnectorType.ToString() + " " + c2.ConnectorType.ToString());

        try
        {
            // Matching ConnectorType is required here, the same rule ConnectElementsAuto applies
            // before creating the middle segment.
            if (c1.ConnectorType == c2.ConnectorType)
            {
                FamilyInstance elbow = doc.Create.NewElbowFitting(c1, c2);
                if (elbow != null)
                {
                    InputOutput.Log("Success: Elbow fitting created successfully.");
                    return elbow;
                }
                else
                {
                    InputOutput.Log("Error: Failed to create elbow fitting.");
                }
            }
            else
            {
                InputOutput.Log("Error: Connectors are not of the same type.");
            }
        }
        catch (Exception ex)
        {
            InputOutput.Log("Error while creating elbow fitting: " + ex.Message);
        }

        return null;
    }

    /// <summary>
    /// Creates a straight pipe, duct or cable tray between the facing connectors of two family
    /// instances, such as fittings. When auto is false, every outcome is reported in a dialog; when
    /// it is true, only the log records it. Input that is not a family instance returns without any
    /// message.
    /// </summary>
    public static void ConnectFittings(Document doc, Element fitting1, Element fitting2, bool auto)
    {
        // Validate document
        if (doc == null)
        {
            InputOutput.Log("Error: Document is null");
            if(!auto)
            {
                TaskDialog.Show("Error", "Invalid document.");
            }
            return;
        }

        // Validate selection
        if (fitting1 == null || fitting2 == null)
        {
            if(!auto)
            {
                TaskDialog.Show("Error", "Invalid fittings. Please ensure both fittings are valid.");
            }
            return;
        }

        
        // Validate fittings still exist in document
        if (!fitting1.IsValidObject || !fitting2.IsValidObject)
        {
            InputOutput.Log("Error: One or both fittings are invalid objects");
            if(!auto)
            {
                TaskDialog.Show("Error", "One or both fittings are no longer valid in the document.");
            }
            return;
        }

        // Type checking
        if (!(fitting1 is FamilyInstance fi1) || !(fitting2 is FamilyInstance fi2))
        {
            return;
        }

        InputOutput.Log("Inside ConnectFittings");

        Connector connected = null;
        Connector connectedTo = null;
        
        try
        {
            // Each call picks the connector on its first argument that lies nearest to any
            // connector on the second, giving one connector per fitting, facing the other.
            connected = GetClosestConnector(fitting1, fitting2);
            connectedTo = GetClosestConnector(fitting2, fitting1);
        }
        catch (Exception ex)
        {
            InputOutput.Log("Error finding connectors: " + ex.Message);
            if(!auto)
            { 
                TaskDialog.Show("Error", "Failed to find connectors: " + ex.Message);
            }
            return;
        }

        if (connected == null || connectedTo == null)
        {
            if(!auto)
            {
                TaskDialog.Show("Error", "Could not find valid connectors on one or both fittings.");
            }
            return;
        }

        // At most one of these flags can be true. Mixed domains, or a domain outside these three,
        // stop with the compatibility message.
        bool isPipeConnection = connected.Domain == Domain.DomainPiping && 
                              connectedTo.Domain == Domain.DomainPiping;
        
        bool isDuctConnection = connected.Domain == Domain.DomainHvac && 
                              connectedTo.Domain == Domain.DomainHvac;

        bool isCableTrayConnection = connected.Domain == Domain.DomainCableTrayConduit && 
                              connectedTo.Domain == Domain.DomainCableTrayConduit;


        if (!isPipeConnection && !isDuctConnection && !isCableTrayConnection)
        {
            if(!auto)
            {
                TaskDialog.Show("Error", "Connectors are not compatible. Ensure both are pipe or duct connectors.");
            }
            return;
        }

        
        ElementId createdElementId = ElementId.InvalidElementId;



        // Collected before the transaction, from the two original fittings.
        IEnumerable<Element> connectedSources = MepInsulationUtils.BuildConnectedNetworkSources(fitting1, fitting2);

        using (Transaction transaction = new Transaction(doc, "Connect Fittings"))
        {
            // Failure handling is attached after Start here, but still before Commit.
            transaction.Start();
            SetupFailureHandling(transaction, doc);
            
            try
            {
                // Get level and type IDs using helper methods
                Level level = GetLevel(doc, fitting1.LevelId);
                // GetLevel throws rather than returning null, so a fitting without a level ends in
                // the catch below with GetLevel's message.
                if (level == null)
                {
                    throw new InvalidOperationException("Could not find level for fittings.");
                }

                if (isPipeConnection)
                {
                    // Use the helper method to get valid pipe type
                    ElementId pipeTypeId = GetValidPipeTypeId(doc);
                    // GetValidPipeTypeId throws when the project has no pipe type, so that case
                    // also ends in the catch below.
                    if (pipeTypeId == null || pipeTypeId == ElementId.InvalidElementId)
                    {
                        throw new InvalidOperationException("No valid pipe type found in the document.");
                    }

                    // Uses the first pipe type in the document, not a type read from the fittings.
                    Pipe pipe = Pipe.Create(doc, pipeTypeId, level.Id, connected, connectedTo);
                    
                    if (pipe == null || !pipe.IsValidObject)
                    {
                        throw new InvalidOperationException("Failed to create pipe between connectors.");
                    }
                    createdElementId = pipe.Id;
                    
                    if(!auto)
                    {
                        TaskDialog.Show("Success", "Pipe created successfully between fittings.");
                    }
                }
                else if (isDuctConnection)
                {
                    // Use the helper method to get valid duct type
                    ElementId ductTypeId = GetValidDuctTypeId(doc);
                    if (ductTypeId == null || ductTypeId == ElementId.InvalidElementId)
                    {
                        throw new InvalidOperationException("No valid duct type found in the document.");
                    }

                    Duct duct = Duct.Create(doc, ductTypeId, level.Id, connected, connectedTo);
                    
                    if (duct == null || !duct.IsValidObject)
                    {
                        throw new InvalidOperationException("Failed to create duct between connectors.");
                    }
                    createdElementId = duct.Id;
                    
                    if(!auto)
                    {
                        TaskDialog.Show("Success", "Duct created successfully between fittings.");
                    }
                }
                else if (isCableTrayConnection)
                {
                    InputOutput.Log("Inside IsCableTrayConnection");
                    // Use the helper method to get valid cable tray type
                    ElementId cableTrayTypeId = GetValidCableTrayTypeId(doc);

                    // Built from the two connector origins, so unlike the pipe and duct calls this
                    // does not attach it to the connectors.
                    CableTray cableTray = CableTray.Create(doc, cableTrayTypeId, connected.Origin, connectedTo.Origin, level.Id);
                    try
                    {
                        // Sizes are read from the owners of the two connectors. A failure here is
                        // only logged, and the tray is kept without matched sizes.
                        MatchCableTrayDimensions(cableTray, connected.Owner, connectedTo.Owner);
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log("Warning: Could not match cable tray dimensions: " + ex.Message);
                    }
                    
                    // An invalid tray leaves createdElementId unset, which skips the insulation
                    // step; the commit and success message below still run.
                    if (cableTray != null && cableTray.IsValidObject)
                    {
                        createdElementId = cableTray.Id;
                    }
                    
                    if(!auto)
                    { 
                        TaskDialog.Show("Success", "Cable Tray created successfully between fittings.");
                    }
                }

                transaction.Commit();
            }
            catch (Exception ex)
            {
                // Rolls back everything created in this transaction, and the early return skips
                // insulation.
                SafeRollBack(transaction);
                
                if(!auto)
                {
                    TaskDialog.Show("Error", "Failed to connect fittings: " + ex.Message);
                }
                return;
            }
        }

        // Only an element from a committed transaction reaches here; it is fetched again by its
        // id.
        if (createdElementId != ElementId.InvalidElementId)
        {
            Element createdElement = doc.GetElement(createdElementId);
            MepInsulationUtils.TryApplyAutoConnectInsulationToCreatedElements(doc, connectedSources, createdElement);
        }
    }




    /// <summary>
    /// Copies a width and a height onto the new tray, taking each from e1 when it is positive and
    /// otherwise from e2. For example, e1 with width 0 and height 0.33 plus e2 with width 0.5 gives
    /// width 0.5 and height 0.33, in Revit's internal feet. A dimension that stays at 0 is left
    /// unset, and the whole call is skipped when both are 0.
    /// </summary>
    private static void MatchCableTrayDimensions(
    Element trayElement,
    Element e1,
    Element e2)
    {
        // 1) Guard against a null trayElement
        if (trayElement == null)
            return;

        // 2) Retrieve width/height (double feet) from e1 and e2
        var (width1, height1) = GetCableTrayDimensions(e1);
        var (width2, height2) = GetCableTrayDimensions(e2);

        // 3) Choose any non-zero values if both are present
        double chosenWidth  = (width1 > 0.0) ? width1 : width2;
        double chosenHeight = (height1 > 0.0) ? height1 : height2;

        InputOutput.Log(chosenWidth.ToString());
        InputOutput.Log(chosenHeight.ToString());
        // If both are 0 (couldn't find any parameters with AsDouble > 0), skip
        if (chosenWidth <= 0.0 && chosenHeight <= 0.0)
            return;

        // 4) Find the "Width" and "Height" parameters in cableTray
        Parameter trayWidthParam  = trayElement.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
        Parameter trayHeightParam = trayElement.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);

        // 5) Set them if they exist and are not read-only
        if (trayWidthParam != null 
            && !trayWidthParam.IsReadOnly 
            && chosenWidth > 0.0)
        {
            // This sets the final width of the new cable tray = chosenWidth (in feet)
            trayWidthParam.Set(chosenWidth);
        }
        if (trayHeightParam != null 
            && !trayHeightParam.IsReadOnly 
            && chosenHeight > 0.0)
        {
            // This sets the final height of the new cable tray = chosenHeight (in feet)
            trayHeightParam.Set(chosenHeight);
        }
    }
    /// <summary>
    /// Reads a tray-like element's size in feet and returns (0, 0) when nothing positive is found
    /// or anything fails. A CableTray uses its built-in width and height parameters. A family
    /// instance tries instance parameters named Width or Tray Width and Height or Tray Height, then
    /// fills only the dimensions still at 0 from its type. Either dimension may still be 0 in a
    /// non-zero result.
    /// </summary>
    private static (double width, double height) GetCableTrayDimensions(Element e)
    {
        // Guard against null or invalid element
        if (e == null || !e.IsValidObject)
        {
            InputOutput.Log("GetCableTrayDimensions: Element is null or invalid");
            return (0.0, 0.0);
        }

        try
        {
            InputOutput.Log(e.ToString());
            // 1) FIRST: Try if 'e' is a CableTray or a FamilyInstance with built-in width/height
            //    - CableTray has built-in "RBS_CURVE_WIDTH_PARAM" and "RBS_CURVE_HEIGHT_PARAM".
            CableTray cableTray = e as CableTray;
            if (cableTray != null)
            {
                try
                {
                    Parameter wParm = cableTray.get_Parameter(BuiltInParameter.RBS_CURVE_WIDTH_PARAM);
                    Parameter hParm = cableTray.get_Parameter(BuiltInParameter.RBS_CURVE_HEIGHT_PARAM);

                    double width  = wParm?.AsDouble() ?? 0.0;
                    double height = hParm?.AsDouble() ?? 0.0;

                    InputOutput.Log($"Tray built-in width={width}, height={height}");

                    // One positive value is enough to return. A CableTray with no positive value
                    // falls through to the family-instance check, which it does not pass, and ends
                    // at (0, 0).
                    if (width > 0.0 || height > 0.0)
                    {
                        return (width, height);
                    }
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Error retrieving CableTray built-in params: {ex.Message}");
                    // continue to next steps
                }
            }

            // 2) SECOND: Try instance parameters if e is a FamilyInstance
            FamilyInstance fitting = e as FamilyInstance;
            if (fitting != null)
            {
                // The owning document is needed to look up the type element in the fallback below.
                Document doc = e.Document;
                if (doc == null)
                {
                    InputOutput.Log("GetCableTrayDimensions: Element's document is null");
                    return (0.0, 0.0);
                }

                // Initial values
                double width  = 0.0;
                double height = 0.0;

                // 2a) Look up instance parameters (some families store Width/Height per-instance)
                try
                {
                    // The fallback name is tried only when the first name is absent, so a Width
                    // parameter that exists with value 0 keeps Tray Width from being read.
                    Parameter widthParam  = fitting.LookupParameter("Width")
                                          ?? fitting.LookupParameter("Tray Width");
                    Parameter heightParam = fitting.LookupParameter("Height")
                                          ?? fitting.LookupParameter("Tray Height");

                    width  = widthParam?.AsDouble() ?? 0.0;
                    height = heightParam?.AsDouble() ?? 0.0;

                    InputOutput.Log($"Fitting instance width={width}, height={height}");
                }
                catch (Exception ex)
                {
                    InputOutput.Log($"Error reading instance parameters: {ex.Message}");
                    // continue; do not return
                }

                // 3) If not found or zero, check the Element Type parameters
                if (width <= 0.0 || height <= 0.0)
                {
                    // For example, an instance width of 0.5 and no height parameter give (0.5, 0).
                    // A type height of 0.25 then fills the height, returning (0.5, 0.25), and the
                    // instance width is kept even if the type has one too.
                    try
                    {
                        // Safely get the type element
                        Element fittingType = doc.GetElement(fitting.GetTypeId());
                        if (fittingType != null && fittingType.IsValidObject)
                        {
                            Parameter widthParam  = fittingType.LookupParameter("Width")
                                                  ?? fittingType.LookupParameter("Tray Width");
                            Parameter heightParam = fittingType.LookupParameter("Height")
                                                  ?? fittingType.LookupParameter("Tray Height");

                            double typeW = widthParam?.AsDouble() ?? 0.0;
                            double typeH = heightParam?.AsDouble() ?? 0.0;

                            // If instance params were zero, fill with type params
                            if (width <= 0.0 && typeW > 0.0) width = typeW;
                            if (height <= 0.0 && typeH > 0.0) height = typeH;

                            InputOutput.Log($"Fitting type width={typeW}, height={typeH}");
                        }
                        else
                        {
                            InputOutput.Log("GetCableTrayDimensions: Type element is null or invalid");
                        }
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log($"Error retrieving type parameters: {ex.Message}");
                        // continue; do not return
                    }
                }

                // If we found at least one nonzero dimension, return
                if (width > 0.0 || height > 0.0)
                {
                    return (width, height);
                }
            }

            // 4) If we reach here, either 'e' is neither a CableTray nor a FamilyInstance
            //    or it has no parameters => log error
            InputOutput.Log("Could not retrieve non-zero tray dimensions.");
            return (0.0, 0.0);
        }
        catch (Exception ex)
        {
            InputOutput.Log($"Unexpected error in GetCableTrayDimensions: {ex.Message}");
            return (0.0, 0.0);
        }
    }

    /// <summary>
    /// Returns the connector on fitting that lies nearest to any connector on target, or null if
    /// either element has none. The target's connectors are fetched again for each connector of
    /// fitting, and ties keep the first pair found.
    /// </summary>
    private static Connector GetClosestConnector(Element fitting, Element target)
    {
        Connector closest = null;
        double minDistance = double.MaxValue;

        foreach (Connector c1 in MepConnectorUtils.GetPhysicalConnectors(fitting))
        {
            foreach (Connector c2 in MepConnectorUtils.GetPhysicalConnectors(target))
            {
                double distance = MepConnectorUtils.GetDistance(c1, c2);
                if (distance < minDistance)
                {
                    minDistance = distance;
                    closest = c1;
                }
            }
        }
        return closest;
    }

    

    /// <summary>
    /// Strict counterpart of getlevel: it throws instead of creating a level, so a missing level
    /// never changes the model.
    /// </summary>
    private static Level GetLevel(Document doc, ElementId levelId)
    {
        Level level = doc.GetElement(levelId) as Level;
        if (level == null)
        {
            throw new Exception("Could not retrieve level.");
        }
        return level;
    }

    /// <summary>
    /// Returns the first pipe type the collector yields, which may differ from the type of the
    /// elements being joined, and throws if the project has none.
    /// </summary>
    private static ElementId GetValidPipeTypeId(Document doc)
    {
        PipeType pipeType = new FilteredElementCollector(doc)
            .OfClass(typeof(PipeType))
            .FirstElement() as PipeType;

        if (pipeType != null)
        {
            return pipeType.Id;
        }

        throw new Exception("No valid pipe type found in the project.");
    }

    /// <summary>
    /// Takes the first duct type in the same way and throws when the project has none.
    /// </summary>
    private static ElementId GetValidDuctTypeId(Document doc)
    {
        DuctType ductType = new FilteredElementCollector(doc)
            .OfClass(typeof(DuctType))
            .FirstElement() as DuctType;

        if (ductType != null)
        {
            return ductType.Id;
        }

        throw new Exception("No valid duct type found in the project.");
    }

    /// <summary>
    /// Takes the first cable tray type in the same way and throws when the project has none;
    /// ConnectAnyPair and ConnectFittings both turn that exception into a failed connection.
    /// </summary>
    private static ElementId GetValidCableTrayTypeId(Document doc)
    {
        CableTrayType cableTrayType = new FilteredElementCollector(doc)
            .OfClass(typeof(CableTrayType))
            .FirstElement() as CableTrayType;

        if (cableTrayType != null)
        {
            return cableTrayType.Id;
        }

        throw new Exception("No valid cable tray type found in the project.");
    }

}
