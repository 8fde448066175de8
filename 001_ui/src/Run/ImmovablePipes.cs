/*
 * Collects the UniqueIds of drainage-type pipes and pipe fittings from one or more Revit documents
 * into slopedPipes, and records each visited element's UniqueId-to-id mapping in
 * GlobalData.Conversion along the way. Each constructor walks its documents in order, pipe curves
 * first and then pipe fittings, and tests the system classification display text against a fixed
 * set of case-insensitive keywords. One constructor limits both scans to elements passing a
 * bounding-box filter and lets exceptions reach the caller. The other scans whole documents and
 * catches, logs and skips failures per element, per document and overall.
 */
#region Namespaces
using System;
using System.Threading; // Required for cancellation token
using System.Threading.Tasks; // Required for async operations  
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Numerics;
using System.Windows.Forms;
using System.Security.Policy;
using System.Net.Http;
using System.Net.Http.Headers;

using Autodesk.Revit.UI;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.UI.Events;

using g3;
using Microsoft.Extensions.Configuration;
#endregion
namespace Run
{
    public class ImmovablePipes
    {
        /// <summary>
        /// Holds UniqueId strings, so pipes and fittings from several documents share one set, and
        /// an element matched twice is stored once.
        /// </summary>
        public HashSet<string> slopedPipes = new HashSet<string>();
        private double minSlope = 0.004; // Minimum slope for pipes
        private double maxSlope = 1.0 / 30.0; // Maximum slope for pipes

        /// <summary>
        /// Bounding-box variant with no exception handling, so the first failure stops the scan and
        /// propagates, leaving slopedPipes holding only what was added before it.
        /// </summary>
        public ImmovablePipes(List<Document> DocList, BoundingBoxIntersectsFilter boundingBoxFilter)
        {
            var pipeList = new List<Element>();
            foreach (var doc in DocList)
            {
                // FilteredElementCollector filters narrow the collector itself, so the returned
                // values of WherePasses and OfCategory need not be kept.
                var pipes = new FilteredElementCollector(doc).WherePasses(boundingBoxFilter);
                pipes.OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType();
                foreach (var elem in pipes)
                {
                    if (elem == null) continue;
                    // Every collected pipe is recorded here whether or not it matches, and a
                    // repeated UniqueId simply overwrites the earlier entry.
                    GlobalData.Conversion[elem.UniqueId] = elem.Id.GetIdValue();
                    var slope = elem.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                    // A pipe curve reaches the classification test only if it has a slope
                    // parameter stored as a double; fittings below skip this requirement.
                    if (slope != null && slope.StorageType == StorageType.Double)
                    {
                        double slopeValue = slope.AsDouble();
                        
                        var systemTypeParam = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                        if (systemTypeParam != null)  
                        {
                            // Coalescing to empty keeps IndexOf from seeing null, and an empty
                            // string matches no keyword.
                            string systemTypeValue = systemTypeParam.AsValueString() ?? string.Empty;
                            // By operator precedence this is (name non-empty AND
                            // drainage/waste/soil) OR (drain OR "Rain Water Pipe"), so text
                            // containing "drain" or "Rain Water Pipe" matches even when the
                            // definition name is empty; for example, "Sanitary Drainage" matches
                            // through "drain", while "Domestic Cold Water" matches nothing.
                            if (!string.IsNullOrEmpty(systemTypeParam.Definition.Name) &&
                            (systemTypeValue.IndexOf("drainage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            systemTypeValue.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            systemTypeValue.IndexOf("soil", StringComparison.OrdinalIgnoreCase) >= 0) ||
                            (systemTypeValue.IndexOf("drain", StringComparison.OrdinalIgnoreCase) >= 0 ||
                            systemTypeValue.IndexOf("Rain Water Pipe", StringComparison.OrdinalIgnoreCase) >= 0))
                            {
                                slopedPipes.Add(elem.UniqueId);
                                
                            }
                        }
                    }
                }
                
                // A new collector is required because adding the fitting category to the old one
                // would combine both category filters, which no element can satisfy.
                pipes = new FilteredElementCollector(doc).WherePasses(boundingBoxFilter);
                pipes.OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType();
                foreach (var elem in pipes)
                {
                    if (elem == null) continue;
                    // Fittings are recorded in the conversion map even when their classification
                    // does not match.
                    GlobalData.Conversion[elem.UniqueId] = elem.Id.GetIdValue();
                    var systemTypeParam1 = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM); // string param
                    if (systemTypeParam1 != null)
                    {
                        string systemTypeValue1 = systemTypeParam1.AsValueString() ?? string.Empty;
                        // Here "drain" sits inside the name-guarded group, so only "Rain Water
                        // Pipe" matches without a non-empty definition name.
                        if (!string.IsNullOrEmpty(systemTypeParam1.Definition.Name) &&
                        (systemTypeValue1.IndexOf("drainage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        systemTypeValue1.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        systemTypeValue1.IndexOf("soil", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        systemTypeValue1.IndexOf("drain", StringComparison.OrdinalIgnoreCase) >= 0) ||
                        systemTypeValue1.IndexOf("Rain Water Pipe", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                            InputOutput.Log("Found sloped pipe fitting (filtered): " + elem.Id.GetIdValue().ToString());
                            slopedPipes.Add(elem.UniqueId);

                        }
                    }
                }
               
              
            }
            return;
        }

        /// <summary>
        /// Whole-document variant with no spatial filter; it logs each match and each failure
        /// instead of throwing.
        /// </summary>
        public ImmovablePipes(List<Document> DocList)
        {   
            // Outer catch covers anything the per-document handlers do not, so the constructor
            // itself never throws.
            try
            {
                var pipeList = new List<Element>();

                foreach (var doc in DocList)
                {
                    // A failure anywhere in one document is logged and the loop moves on, keeping
                    // matches already added from this and earlier documents.
                    try
                    {
                        var pipes = new FilteredElementCollector(doc);
                        pipes.OfCategory(BuiltInCategory.OST_PipeCurves).WhereElementIsNotElementType();

                        foreach (var elem in pipes)
                        {
                            // Per-element guard: one bad pipe is logged and skipped without ending
                            // the document scan.
                            try
                            {
                                if (elem == null) continue;
                                GlobalData.Conversion[elem.UniqueId] = elem.Id.GetIdValue();
                                var slope = elem.get_Parameter(BuiltInParameter.RBS_PIPE_SLOPE);
                                if (slope != null && slope.StorageType == StorageType.Double)
                                {
                                    double slopeValue = slope.AsDouble();
                                    var systemTypeParam = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM);
                                    
                                    if (systemTypeParam != null)  
                                    {
                                       
                                        var definitionName = systemTypeParam.Definition?.Name;
                                        var valueString = systemTypeParam.AsValueString();
                                        var stringValue = systemTypeParam.AsString();
                                        if (systemTypeParam.StorageType == StorageType.Integer)
                                        {
                                            var integerValue = systemTypeParam.AsInteger();
                                        }
                                        string systemTypeValue = systemTypeParam.AsValueString();
                                        // Extra diagnostic logging fires for this single element
                                        // id only.
                                        if (elem.Id.GetIdValue() == 3095491)
                                        {
                                            InputOutput.Log((systemTypeValue ==null).ToString());
                                        }
                                        string systemTypeValue1 = systemTypeParam.Definition.Name;
                                        if (elem.Id.GetIdValue() == 3095491)
                                        {
                                             InputOutput.Log("End");
                                        }
                                        // Unlike the bounding-box variant, the display string is
                                        // not coalesced: if it is null, IndexOf throws
                                        // NullReferenceException, even when the name guard
                                        // short-circuits, because the "Rain Water Pipe" test after
                                        // the OR still runs; the catch below logs it and skips the
                                        // pipe.
                                        if (!string.IsNullOrEmpty(systemTypeValue1) &&
                                        (systemTypeValue.IndexOf("drainage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        systemTypeValue.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        systemTypeValue.IndexOf("soil", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        systemTypeValue.IndexOf("drain", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        systemTypeValue.IndexOf("Rain Water Pipe", StringComparison.OrdinalIgnoreCase) >= 0)
                                        {
                                            InputOutput.Log("Found sloped pipe: " + elem.Id.GetIdValue().ToString());
                                            slopedPipes.Add(elem.UniqueId);
                                        }
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // The null-conditional access lets this message be built even when
                                // elem or its Id is null.
                                InputOutput.Log($"Error processing element ID: {elem?.Id?.GetIdValue()} - {ex.Message}");
                            }
                        }

                        // Separate collector for the same reason as in the bounding-box variant: a
                        // second category filter on the first collector would match nothing.
                        FilteredElementCollector pipes1 = new FilteredElementCollector(doc);
                        pipes1.OfCategory(BuiltInCategory.OST_PipeFitting).WhereElementIsNotElementType();
                        foreach (var elem in pipes1)
                        {
                            try
                            {
                                if (elem == null) continue;
                                GlobalData.Conversion[elem.UniqueId] = elem.Id.GetIdValue();
                                var systemTypeParam1 = elem.get_Parameter(BuiltInParameter.RBS_SYSTEM_CLASSIFICATION_PARAM); // string param
                        
                                if (systemTypeParam1 != null)
                                {
                                    // A null display string here throws inside the condition and
                                    // ends up in the fitting catch below.
                                    string systemTypeValue1 = systemTypeParam1.AsValueString();
                                    if (!string.IsNullOrEmpty(systemTypeParam1.Definition.Name) &&
                                        (systemTypeValue1.IndexOf("drainage", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        systemTypeValue1.IndexOf("waste", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        systemTypeValue1.IndexOf("soil", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                        systemTypeValue1.IndexOf("drain", StringComparison.OrdinalIgnoreCase) >= 0) ||
                                        systemTypeValue1.IndexOf("Rain Water Pipe", StringComparison.OrdinalIgnoreCase) >= 0)
                                    {
                                        InputOutput.Log("Found sloped pipe fitting: " + elem.Id.GetIdValue().ToString());
                                        slopedPipes.Add(elem.UniqueId);

                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                InputOutput.Log($"Error processing fitting ID: {elem?.Id?.GetIdValue()} - {ex.Message}");
                            }
                        }
                       
                      
                    }
                    catch (Exception docEx)
                    {
                        // Reports the document title; the remaining documents are still processed.
                        InputOutput.Log($"Error processing document: {doc?.Title} - {docEx.Message}");
                    }
                }
                
                // Logged whenever the document loop finishes, even if some elements or documents
                // failed along the way.
                InputOutput.Log("Completed ImmovablePipes processing.");
               
            }
            catch (Exception ex)
            {
                // Reached only by exceptions escaping the per-document handlers; slopedPipes keeps
                // whatever was added before the failure.
                InputOutput.Log("Critical error in ImmovablePipes constructor: " + ex.Message);
            }

           

           

        }
    }
}
