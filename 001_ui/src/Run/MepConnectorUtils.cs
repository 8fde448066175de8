/*
 * Wraps Revit connector access so callers work only with physical, readable connectors and get
 * false or empty results instead of exceptions. GetPhysicalConnectors collects connectors from MEP
 * curves or family instances and filters them through IsUsableConnector. The Try methods and
 * GetConnectedConnectors repeat that check before each read and log any exception through
 * InputOutput.Log. GetDistance returns double.MaxValue when an origin is unreadable, so
 * nearest-connector searches never pick such a pair.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Run
{
    public static class MepConnectorUtils
    {
        /// <summary>
        /// Accepts only End, Curve, Physical and NodeReference connectors; Reference, Logical,
        /// Invalid and any other type return false.
        /// </summary>
        public static bool IsPhysicalConnector(Connector connector)
        {
            if (connector == null)
                return false;

            if (connector.ConnectorType == ConnectorType.Reference ||
                connector.ConnectorType == ConnectorType.Logical ||
                connector.ConnectorType == ConnectorType.Invalid)
            {
                return false;
            }

            return connector.ConnectorType == ConnectorType.End ||
                   connector.ConnectorType == ConnectorType.Curve ||
                   connector.ConnectorType == ConnectorType.Physical ||
                   connector.ConnectorType == ConnectorType.NodeReference;
        }

        /// <summary>
        /// Reading Origin and IsConnected acts as a probe: any exception from either marks the
        /// connector unusable.
        /// </summary>
        public static bool IsUsableConnector(Connector connector)
        {
            if (!IsPhysicalConnector(connector))
                return false;

            try
            {
                _ = connector.Origin;
                _ = connector.IsConnected;
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Elements that are neither MEP curves nor family instances, or that have no connector
        /// manager, yield an empty list, never null.
        /// </summary>
        public static IList<Connector> GetPhysicalConnectors(Element element)
        {
            if (element == null || !element.IsValidObject)
                return new List<Connector>();

            ConnectorSet connectorSet = null;
            if (element is MEPCurve mepCurve)
            {
                connectorSet = mepCurve.ConnectorManager?.Connectors;
            }
            else if (element is FamilyInstance familyInstance)
            {
                connectorSet = familyInstance.MEPModel?.ConnectorManager?.Connectors;
            }

            if (connectorSet == null)
                return new List<Connector>();

            return connectorSet
                .Cast<Connector>()
                .Where(IsUsableConnector)
                .ToList();
        }

        /// <summary>
        /// The return value only says whether the status could be read; isConnected holds the
        /// status itself and stays false on failure.
        /// </summary>
        public static bool TryIsConnected(Connector connector, out bool isConnected)
        {
            isConnected = false;

            if (!IsUsableConnector(connector))
                return false;

            try
            {
                isConnected = connector.IsConnected;
                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Unable to read connector connection status: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Returns an empty list when the connector is unconnected, unusable, or AllRefs cannot be
        /// read, and drops any referenced connector that fails IsUsableConnector.
        /// </summary>
        public static IList<Connector> GetConnectedConnectors(Connector connector)
        {
            var connected = new List<Connector>();
            if (!TryIsConnected(connector, out bool isConnected) || !isConnected)
                return connected;

            ConnectorSet references;
            try
            {
                references = connector.AllRefs;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Unable to read connector references: {ex.Message}");
                return connected;
            }

            if (references == null)
                return connected;

            foreach (Connector other in references)
            {
                if (IsUsableConnector(other))
                    connected.Add(other);
            }

            return connected;
        }

        public static bool TryGetOrigin(Connector connector, out XYZ origin)
        {
            origin = null;
            if (!IsUsableConnector(connector))
                return false;

            try
            {
                origin = connector.Origin;
                return origin != null;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Unable to read connector origin: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Uses the Z axis of the connector's coordinate system, normalized; a missing or
        /// zero-length vector returns false.
        /// </summary>
        public static bool TryGetDirection(Connector connector, out XYZ direction)
        {
            direction = null;
            if (!IsUsableConnector(connector))
                return false;

            try
            {
                direction = connector.CoordinateSystem?.BasisZ;
                if (direction == null || direction.IsZeroLength())
                    return false;
                direction = direction.Normalize();
                return true;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Unable to read connector direction: {ex.Message}");
                return false;
            }
        }

        public static double GetDistance(Connector connector1, Connector connector2)
        {
            if (!TryGetOrigin(connector1, out XYZ p1) || !TryGetOrigin(connector2, out XYZ p2))
                return double.MaxValue;
            return p1.DistanceTo(p2);
        }

        /// <summary>
        /// Collects the owner of every connector attached to any of the element's physical
        /// connectors, skipping the element itself. An owner reached through several connectors
        /// appears once per connection.
        /// </summary>
        public static IEnumerable<Element> GetConnectedOwnerElements(Element element)
        {
            var owners = new List<Element>();
            if (element == null || !element.IsValidObject)
                return owners;

            foreach (Connector connector in GetPhysicalConnectors(element))
            {
                foreach (Connector referenced in GetConnectedConnectors(connector))
                {
                    Element owner = referenced?.Owner;
                    if (owner == null || owner.Id == element.Id)
                        continue;
                    owners.Add(owner);
                }
            }

            return owners;
        }
    }
}
