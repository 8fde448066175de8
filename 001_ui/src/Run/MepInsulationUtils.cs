/*
 * Copies insulation from an existing pipe or duct network onto newly created pipes and ducts.
 * BuildConnectedNetworkSources walks connector links breadth-first from seed elements to gather a
 * bounded set of neighbours. TryResolveInsulationSpec reads the insulation hosted by those
 * neighbours and keeps the thickest matching type. TryApplyAutoConnectInsulationToCreatedElements
 * then keeps only the created Pipe and Duct instances and creates insulation on each inside one
 * transaction. The sources passed to that method can come from BuildConnectedNetworkSources, and
 * it reports every failure as a false return with log messages rather than an exception.
 */
namespace Run
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Autodesk.Revit.DB;
    using Autodesk.Revit.DB.Mechanical;
    using Autodesk.Revit.DB.Plumbing;

    public static partial class MepInsulationUtils
    {
        /// <summary>
        /// Describes the insulation to create: a type id, a thickness in feet and which host kind
        /// it fits. TryBuildSpecFromInsulationElements sets exactly one of IsPipeInsulation and
        /// IsDuctInsulation, and SourceDescription holds the description of the element the spec
        /// was read from, used here only in log text.
        /// </summary>
        public sealed class MepInsulationSpec
        {
            public ElementId InsulationTypeId { get; set; }
            /// <summary>
            /// May be zero when neither the insulation element nor the host yields a positive
            /// value; ResolveCreateThicknessFeet covers that case when insulation is created.
            /// </summary>
            public double ThicknessFeet { get; set; }
            public bool IsPipeInsulation { get; set; }
            public bool IsDuctInsulation { get; set; }
            public string SourceDescription { get; set; }
        }

        /// <summary>
        /// Scans the sources and keeps the thickest hosted insulation found; on a tie the earlier
        /// element wins because IsBetterSpec needs a strictly greater thickness. For example,
        /// sources insulated at 0.08 ft and 0.10 ft yield the 0.10 ft spec. Returns false with spec
        /// null when either input is null or no source hosts a usable pipe or duct insulation type.
        /// </summary>
        public static bool TryResolveInsulationSpec(
            Document doc,
            IEnumerable<Element> sourceElements,
            out MepInsulationSpec spec)
        {
            spec = null;

            MepInsulationSpec bestSpec = null;
            if (doc == null || sourceElements == null)
                return false;

            foreach (var element in sourceElements)
            {
                // Deleted or stale elements are skipped so one of them does not end the whole
                // scan.
                if (element == null || !element.IsValidObject)
                    continue;

                if (!TryGetHostedInsulationSpec(doc, element, out var candidateSpec))
                    continue;

                if (IsBetterSpec(candidateSpec, bestSpec))
                    bestSpec = candidateSpec;
            }

            spec = bestSpec;
            return spec != null;
        }

        /// <summary>
        /// Returns true only when the transaction commits, which needs at least one host to report
        /// success. A host that already carries insulation counts as success, so the commit can
        /// happen without any new insulation element. Every exception is caught and logged.
        /// </summary>
        public static bool TryApplyAutoConnectInsulationToCreatedElements(
            Document doc,
            IEnumerable<Element> sourceElements,
            params Element[] createdElements)
        {
            try
            {
                if (doc == null || createdElements == null || createdElements.Length == 0)
                    return false;

                // Host filtering runs before spec resolution, so no network insulation is read
                // when the created elements contain no pipe or duct.
                var hostCandidates = FilterInsulationHosts(doc, createdElements);
                if (hostCandidates.Length == 0)
                {
                    InputOutput.Log("Skipped auto-connect insulation: no created Pipe/Duct hosts.");
                    return false;
                }

                if (!TryResolveInsulationSpec(doc, sourceElements, out var spec))
                {
                    InputOutput.Log("No insulation spec found in connected network.");
                    return false;
                }

                using (var trans = new Transaction(doc, "Apply Auto Connect Insulation"))
                {
                    ConnectElementsHandler.SetupFailureHandling(trans, doc);
                    trans.Start();

                    try
                    {
                        var anyApplied = false;
                        foreach (var createdElement in hostCandidates)
                        {
                            if (createdElement == null || !createdElement.IsValidObject)
                                continue;

                            // The |= keeps the loop going after a failed host, so one rejected
                            // element does not stop insulation on the rest.
                            anyApplied |= TryApplyInsulation(doc, createdElement, spec);
                        }

                        // With nothing applied, the transaction is rolled back instead of
                        // committed, which leaves the document unchanged.
                        if (anyApplied)
                        {
                            trans.Commit();
                            return true;
                        }

                        InputOutput.Log("Insulation spec resolved but no created elements accepted insulation.");
                        ConnectElementsHandler.SafeRollBack(trans);
                    }
                    catch (Exception ex)
                    {
                        InputOutput.Log($"TryApplyAutoConnectInsulationToCreatedElements failed: {ex.Message}");
                        ConnectElementsHandler.SafeRollBack(trans);
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer handler catches failures outside the transaction body, such as in
                // filtering, in spec resolution, or while creating or starting the transaction.
                InputOutput.Log($"TryApplyAutoConnectInsulationToCreatedElements skipped: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// Maps each created element to its current instance in doc and keeps only Pipe and Duct
        /// elements. Fittings and other categories are logged and dropped, and null entries are
        /// skipped without a log.
        /// </summary>
        private static Element[] FilterInsulationHosts(Document doc, IEnumerable<Element> createdElements)
        {
            var hosts = new List<Element>();
            foreach (var element in createdElements)
            {
                if (element == null)
                    continue;

                // Resolve the reference against the current document before type-matching.
                var live = doc?.GetElement(element.Id) ?? element;
                // When doc is null or the lookup returns null, the passed element itself is tested
                // instead.
                if (live == null || !live.IsValidObject)
                    continue;

                if (!IsStraightMepInsulationHost(live))
                {
                    InputOutput.Log($"Skipped insulation on {DescribeElement(live)} — not a Pipe/Duct host.");
                    continue;
                }

                hosts.Add(live);
            }

            return hosts.ToArray();
        }

        private static bool IsStraightMepInsulationHost(Element element)
        {
            return element is Pipe || element is Duct;
        }

        /// <summary>
        /// Breadth-first walk over connector links that starts from the seeds, which are themselves
        /// included in the result. The limit of 32 is checked only before each dequeue, so the last
        /// expansion can go past it: with 31 sources and a current element linked to five new
        /// neighbours, the result holds 36.
        /// </summary>
        public static IEnumerable<Element> BuildConnectedNetworkSources(params Element[] seedElements)
        {
            List<Element> sources = new List<Element>();
            HashSet<long> seenIds = new();
            Queue<Element> queue = new Queue<Element>();

            if (seedElements != null)
            {
                foreach (var element in seedElements)
                    EnqueueNetworkElement(element, sources, seenIds, queue);
            }

            while (queue.Count > 0 && sources.Count < 32)
            {
                Element current = queue.Dequeue();
                // EnqueueNetworkElement drops neighbours that were already seen, so a loop in the
                // network ends the walk instead of repeating it.
                foreach (Element connected in MepConnectorUtils.GetConnectedOwnerElements(current))
                    EnqueueNetworkElement(connected, sources, seenIds, queue);
            }

            return sources;
        }

        /// <summary>
        /// Applies insulation from the resolved type to any element that can host it.
        /// </summary>
        private static bool TryApplyInsulation(Document doc, Element hostElement, MepInsulationSpec spec)
        {
            if (doc == null || hostElement == null || !hostElement.IsValidObject ||
                spec == null || spec.InsulationTypeId == null || spec.InsulationTypeId == ElementId.InvalidElementId)
                return false;

            try
            {
                // A pipe spec is applied only to a Pipe and a duct spec only to a Duct. With a
                // pipe spec, every created duct takes the else branch and is logged and skipped.
                if (spec.IsPipeInsulation && CanHostPipeInsulation(hostElement))
                {
                    return TryApplyPipeInsulation(doc, hostElement, spec);
                }
                else if (spec.IsDuctInsulation && CanHostDuctInsulation(hostElement))
                {
                    return TryApplyDuctInsulation(doc, hostElement, spec);
                }
                else
                {
                    InputOutput.Log(
                        $"Skipped insulation on {DescribeElement(hostElement)} because it is not a valid host for the resolved spec.");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are contained per host, so the caller's loop moves on to the next
                // element.
                InputOutput.Log($"TryApplyInsulation failed on {DescribeElement(hostElement)}: {ex.Message}");
            }

            return false;
        }

        private static bool CanHostPipeInsulation(Element element)
        {
            return element is Pipe;
        }

        private static bool CanHostDuctInsulation(Element element)
        {
            return element is Duct;
        }

        /// <summary>
        /// A null id list from a failed lookup counts as no insulation, so creation still goes
        /// ahead in that case.
        /// </summary>
        private static bool TryApplyPipeInsulation(Document doc, Element hostElement, MepInsulationSpec spec)
        {
            var existingIds = TryGetPipeInsulationIds(doc, hostElement);
            if (existingIds != null && existingIds.Count > 0)
                return true; // Already hosts insulation; avoid double-creating.

            double thicknessFeet = ResolveCreateThicknessFeet(doc, spec);
            if (thicknessFeet <= 0)
                return false;

            var insulation = PipeInsulation.Create(doc, hostElement.Id, spec.InsulationTypeId, thicknessFeet);
            if (insulation == null || !insulation.IsValidObject)
            {
                InputOutput.Log(
                    $"PipeInsulation.Create failed for {DescribeElement(hostElement)}.");
                return false;
            }

            TrySetInsulationThickness(insulation, thicknessFeet, isPipeInsulation: true);
            // Feet are converted to millimetres by multiplying by 304.8, so 0.08202 ft prints as
            // 25.00 mm.
            InputOutput.Log(
                $"Applied pipe insulation from {spec.SourceDescription} to {DescribeElement(hostElement)} " +
                $"(thickness={thicknessFeet * 304.8:F2} mm).");
            return true;
        }

        /// <summary>
        /// Follows the same steps as TryApplyPipeInsulation for ducts, except that a non-positive
        /// thickness is logged before returning false.
        /// </summary>
        private static bool TryApplyDuctInsulation(Document doc, Element hostElement, MepInsulationSpec spec)
        {
            var existingIds = TryGetDuctInsulationIds(doc, hostElement);
            if (existingIds != null && existingIds.Count > 0)
                return true; // Already hosts insulation; avoid double-creating.

            double thicknessFeet = ResolveCreateThicknessFeet(doc, spec);
            if (thicknessFeet <= 0)
            {
                InputOutput.Log(
                    $"Invalid duct insulation thickness for {DescribeElement(hostElement)}.");
                return false;
            }

            var insulation = DuctInsulation.Create(doc, hostElement.Id, spec.InsulationTypeId, thicknessFeet);
            if (insulation == null || !insulation.IsValidObject)
            {
                InputOutput.Log(
                    $"DuctInsulation.Create failed for {DescribeElement(hostElement)}.");
                return false;
            }

            TrySetInsulationThickness(insulation, thicknessFeet, isPipeInsulation: false);
            InputOutput.Log(
                $"Applied duct insulation from {spec.SourceDescription} to {DescribeElement(hostElement)} " +
                $"(thickness={thicknessFeet * 304.8:F2} mm).");
            return true;
        }

        /// <summary>
        /// A null candidate never wins, any candidate beats an empty best, and otherwise only a
        /// strictly thicker candidate replaces the current best.
        /// </summary>
        private static bool IsBetterSpec(MepInsulationSpec candidate, MepInsulationSpec currentBest)
        {
            if (candidate == null)
                return false;

            if (currentBest == null)
                return true;

            return candidate.ThicknessFeet > currentBest.ThicknessFeet;
        }

        /// <summary>
        /// Only Pipe and Duct hosts produce a spec; any other element, or a host with no insulation
        /// ids, returns false. Exceptions are logged and turned into false, so one bad source does
        /// not abort TryResolveInsulationSpec.
        /// </summary>
        private static bool TryGetHostedInsulationSpec(Document doc, Element hostElement, out MepInsulationSpec spec)
        {
            spec = null;
            if (doc == null || hostElement == null || !hostElement.IsValidObject)
                return false;

            try
            {
                if (hostElement is Pipe)
                {
                    var insulationIds = TryGetPipeInsulationIds(doc, hostElement);
                    if (insulationIds == null || insulationIds.Count == 0)
                        return false;

                    return TryBuildSpecFromInsulationElements(doc, insulationIds, hostElement, out spec, isPipe: true);
                }

                if (hostElement is Duct)
                {
                    var insulationIds = TryGetDuctInsulationIds(doc, hostElement);
                    if (insulationIds == null || insulationIds.Count == 0)
                        return false;

                    return TryBuildSpecFromInsulationElements(doc, insulationIds, hostElement, out spec, isPipe: false);
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log(
                    $"TryGetHostedInsulationSpec skipped {DescribeElement(hostElement)}: {ex.Message}");
            }

            return false;
        }

        /// <summary>
        /// The pipe and duct lookups both call InsulationLiningBase.GetInsulationIds and differ
        /// only in log text. A null return marks a failed lookup, and callers read it as no
        /// insulation.
        /// </summary>
        private static ICollection<ElementId> TryGetPipeInsulationIds(Document doc, Element hostElement)
        {
            try
            {
                return InsulationLiningBase.GetInsulationIds(doc, hostElement.Id);
            }
            catch (Exception ex)
            {
                InputOutput.Log(
                    $"PipeInsulation.GetInsulationIds skipped {DescribeElement(hostElement)}: {ex.Message}");
                return null;
            }
        }

        private static ICollection<ElementId> TryGetDuctInsulationIds(Document doc, Element hostElement)
        {
            try
            {
                return InsulationLiningBase.GetInsulationIds(doc, hostElement.Id);
            }
            catch (Exception ex)
            {
                InputOutput.Log(
                    $"DuctInsulation.GetInsulationIds skipped {DescribeElement(hostElement)}: {ex.Message}");
                return null;
            }
        }

        /// <summary>
        /// Reads the type of each insulation element and keeps only types that match the host kind:
        /// PipeInsulationType for pipes and DuctInsulationType for ducts. Among those, the thickest
        /// wins, and the first one wins on a tie. A candidate is still kept when both thickness
        /// sources give zero, and ResolveCreateThicknessFeet picks a value later.
        /// </summary>
        private static bool TryBuildSpecFromInsulationElements(
            Document doc,
            ICollection<ElementId> insulationIds,
            Element hostElement,
            out MepInsulationSpec spec,
            bool isPipe)
        {
            spec = null;
            MepInsulationSpec bestSpec = null;

            foreach (var insulationId in insulationIds)
            {
                var insulationEl = doc.GetElement(insulationId);
                if (insulationEl == null || !insulationEl.IsValidObject)
                    continue;

                var typeId = insulationEl.GetTypeId();
                if (typeId == null || typeId == ElementId.InvalidElementId)
                    continue;

                var typeEl = doc.GetElement(typeId);
                if (typeEl == null)
                    continue;

                if (isPipe && typeEl is not PipeInsulationType)
                    continue;

                if (!isPipe && typeEl is not DuctInsulationType)
                    continue;

                double thickness = GetInsulationThicknessFeet(insulationEl);

                // When the insulation element reports no positive thickness,
                // Command.GetInsulationThickness on the host is tried, and a positive result is
                // divided by 304.8 before use.
                if (thickness <= 0)
                {
                    double fallbackCm = Command.GetInsulationThickness(hostElement);
                    if (fallbackCm > 0)
                        thickness = fallbackCm / 304.8;
                }

                var candidate = new MepInsulationSpec
                {
                    InsulationTypeId = typeId,
                    ThicknessFeet = thickness,
                    IsPipeInsulation = isPipe,
                    IsDuctInsulation = !isPipe,
                    SourceDescription = DescribeElement(hostElement)
                };

                if (bestSpec == null || candidate.ThicknessFeet > bestSpec.ThicknessFeet)
                    bestSpec = candidate;
            }

            spec = bestSpec;
            return spec != null;
        }

        /// <summary>
        /// Sets the thickness used for new insulation. The spec's own value comes first, then the
        /// value read from the insulation type element, then a fixed default. For example, a spec
        /// at 0 ft whose type also gives 0 ft gets the default. The method returns 0 only for a
        /// null spec.
        /// </summary>
        private static double ResolveCreateThicknessFeet(Document doc, MepInsulationSpec spec)
        {
            if (spec == null)
                return 0;

            if (spec.ThicknessFeet > 0)
                return spec.ThicknessFeet;

            double typeThickness = GetInsulationThicknessFeet(doc?.GetElement(spec.InsulationTypeId));
            if (typeThickness > 0)
                return typeThickness;

            // Fallback to 25 mm = 0.08202 ft.
            const double defaultThicknessFeet = 25 / 304.8;
            return defaultThicknessFeet;
        }

        /// <summary>
        /// Builds log text of the form "&lt;category name&gt; (Id 1234)". A null element or a
        /// missing category gives placeholder text instead of throwing.
        /// </summary>
        private static string DescribeElement(Element element)
        {
            if (element == null)
                return "unknown element";

            string categoryName = element.Category?.Name ?? "unknown category";
            return $"{categoryName} (Id {ElementIdHelper.GetIdValue(element.Id)})";
        }

        /// <summary>
        /// Adds an element to both the result list and the work queue once, keyed by its numeric id
        /// value. Null or invalid elements and repeats are ignored. Because seeds go through the
        /// same path, duplicate seeds collapse to one entry.
        /// </summary>
        private static void EnqueueNetworkElement(
            Element element,
            List<Element> sources,
            HashSet<long> seenIds,
            Queue<Element> queue)
        {
            if (element == null || !element.IsValidObject)
                return;

            long id = ElementIdHelper.GetIdValue(element.Id);
            if (!seenIds.Add(id))
                return;

            sources.Add(element);
            queue.Enqueue(element);
        }
    }
}
