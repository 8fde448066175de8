using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Run.CymevioRevit
{
    /// <summary>
    /// Extracts connectivity information from the element's connectors.
    /// Works for MEP curves (ducts, pipes) and family instances with an MEP model.
    /// </summary>
    public static class ConnectivityExtractor
    {
        /// <summary>
        /// Gets the unique ids of the elements connected to the given element
        /// </summary>
        public static HashSet<string> GetConnected(Element element)
        {
            var connected = new HashSet<string>();
            ConnectorManager connectorManager = null;

            // Get connector manager (polymorphic)
            if (element is MEPCurve mepCurve)
            {
                connectorManager = mepCurve.ConnectorManager;
            }
            else if (element is FamilyInstance familyInstance)
            {
                connectorManager = familyInstance.MEPModel?.ConnectorManager;
            }

            // Elements that are neither MEP curves nor family instances, and family instances
            // without an MEP model, return an empty set, never null.
            if (connectorManager == null)
                return connected;

            foreach (Connector connector in connectorManager.Connectors)
            {
                // Iterate through all connected references on this connector
                foreach (Connector allRef in connector.AllRefs)
                {
                    // Skip self-connections
                    if (allRef.Owner.Id == element.Id)
                        continue;

                    // Skip reference connectors
                    if (allRef.ConnectorType == ConnectorType.Reference)
                        continue;
                     
                    // The key is UniqueId, not Id. The set keeps an element only once even when it
                    // is reached through several connectors.
                    connected.Add(allRef.Owner.UniqueId);
                }
            }

            return connected;
        }
    }
}
