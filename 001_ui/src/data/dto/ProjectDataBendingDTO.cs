using Autodesk.Revit.DB.Mechanical;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Run;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB.Structure;
using Autodesk.Revit.DB.Plumbing;
using RevitPlugin_Solvivo_rest.UI;
using Autodesk.Revit.UI;



#region Type Alias
using RevitElement = Autodesk.Revit.DB.Element;
using RevitConnectors = Autodesk.Revit.DB.ConnectorSet;
using NetJson = Newtonsoft.Json.JsonConvert;
using StringLog = System.Text.StringBuilder;
#endregion
namespace RevitPlugin_Solvivo_rest.data.dto
{
    /// <summary>
    /// DTO for managing data related to the Bending plugin.
    /// </summary>
    public class ProjectDataBendingDTO
    {
        public double FalseCeilingHeight { get; set; } = 2250;
        /// <summary>
        /// Title of the bending configuration or set.
        /// </summary>
        public string Title;

        /// <summary>
        /// Dictionary mapping branching element UIDs to their shapes, id is elementID, in string.
        /// </summary>
        public Dictionary<string, RevitShape> ElementShape;

      
      

        /// <summary>
        /// Dictionary of branching element UIDs to their 3D coordinates (x, y, z), id is elementID, in string.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> Coordinates { get; set; }
        /// <summary>
        /// Dictionary of branching element UIDs to their Category as the key and category as the value, in string
        /// </summary>

        public Dictionary<string, string> Categories { get; set; }

        /// <summary>
        /// Set of pipe UIDs that are has slope more than or equal to 1 but lesser than 2
        /// </summary>
        public HashSet<string> SlopePipes { get; set; }
        /// <summary>
        /// Stores the element pairs which are connected or overlapping with the same height
        /// </summary>
        public Dictionary<string, string> ConnectedElements { get; set; }

        /// <summary>
        /// Stores the objects with their changed vertical slopes.
        /// </summary>
        public Dictionary<string, double> ElementSlopes { get; set; } 


        /// <summary>
        /// Stores the grouped elements
        /// </summary>
        public List<List<string>> GroupedElementGroups { get; set; }

        /// <summary>
        /// Stores the face on which element is supporting which is movable with respect to it, Dictionary with element id as key and face number of the wall which is acting as supporting 
        /// </summary>
        public Dictionary<string, string> externalWalls { get; set; }
        

        /// <summary>
        /// Stores the orientation of the element on the wall 
        /// </summary>
        public Dictionary<string, string> orientation { get; set; }

        /// <summary>
        /// Stores the floor objects, this is the format supplied to the npm server
        /// </summary>
        public List<Run.Floor> Floors1 { get; set; }
        public List<Run.Floor> Floors2 { get; set; }



        /// <summary>
        /// Stores the ceiling objects,  this is the format supplied to the npm server
        /// </summary>
        public List<Run.Ceiling> Ceilings1 { get; set; }
        public List<Run.Ceiling> Ceilings2 { get; set; }


        /// <summary>
        /// Stores all the clashing elements at a single place in the form of a list of type clash as defined in RUn.cs.
        /// </summary>
        public List<Run.clash> clashFile{ get; set; }

        /// <summary>
        /// Stores the integer static state of whether the elements are pinned(1 means not dragged,0) or not,0 means it had been moved,2=pinned,3=pinned and moved
        /// </summary>
        public Dictionary<string, int> IsPinned { get; set; }

        /// <summary>
        /// Stores the immovable and already pinned pipes
        /// </summary>
        public HashSet<string> ImmovablePipes { get; set; }

        /// <summary>
        /// Stores the mapping of elementId with Integer
        /// </summary>
        public Dictionary<string, long> Conversion { get; set; }

        /// <summary>
        /// Stores the horizontal slopes for elements
        /// </summary>
        public Dictionary<string, double> XYSlopes { get; set; }

        /// <summary>
        /// Determines the number of branching level.
        /// </summary>
        /// 
        public int branching { get; set; }

        /// <summary>
        /// Max number of clashes allowed in the branching levels.
        /// </summary>
        /// 
        public int MaxClashes {  get; set; }

        /// <summary>
        /// Maintenance gap is the space used as a buffer around the element. The final obb of the element will get updated according to the maintenance gap
        /// along x,y,z axis. It define the buffer space. In the absence of the MaintenanceGaps dictionary, this value gets used as the maintenance gap needed irrespective 
        /// of the categories.
        /// </summary>
        public double MaintenanceGap {  get; set; }


        /// <summary>
        /// Stores the maintenance gaps as per the categories of the element.
        /// </summary>
        public Dictionary<string, double> MaintenanceGaps { get; set; }

        /// <summary>
        /// Stores the edited, scaled obbs for the elements
        /// </summary>
        public Dictionary<string, OBBSerializable> ElementOBBs { get; set; }

        /// <summary>
        /// Stores the edited maximum bend angle per element
        /// Used for enforcing bend angle
        /// </summary>
        public Dictionary<string, double> BendAngleMaximums {  get; set; }

        /// <summary>
        /// Stores the array of connectors for each connected element id, string as key connectors as value.
        /// </summary>
        public Dictionary<string, List<ConnectorDto>> ElementConnectors { get; set; }
        
        /// <summary>
        /// Stores the maximum movement allowed for the elements that are not pinned.
        /// </summary>
        public Dictionary<string, double> MaxMovementAllowed { get; set; }
        
        /// <summary>
        /// Stores a flag whether to move air terminals alongside their ducts.
        /// </summary>
        public bool MoveAirTerminalsWithDucts { get; set; }
        
        /// <summary>
        /// checks whether the element is cylindrical
        /// </summary>
        /// <param name="e"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        public static bool IsCylinderical(Element e)
		{
			try
			{
				if (e == null)
				{
					throw new Exception("element is null");
				}
				Options opt = new Options();

                foreach (GeometryObject geomobj in e.get_Geometry(opt))
                {
                    Solid solid = geomobj as Solid;
                    if (solid == null) continue;

                    foreach (Object fo in solid.Faces)
                    {
                        if (fo is CylindricalFace)  // Found a cylindrical face
                        {
                            return true;
                        }

                    }

                }
				return false;
			}
			catch (Exception ex)
			{
				throw new Exception("Error" + ex.ToString());
			}
		}


    }

    public class ElementPairDto
    {
        public string elementA_uid { get; set; }
        public string elementB_uid { get; set; }

        public int elementA_int { get; set; }
        public int elementB_int { get; set; }
        
        public bool accepted { get; set; }
    }


    public class MhatDataDto
    {

        public List<ElementPairDto> disconnection_pairs { get; set; }


        public List<ElementPairDto> invalid_located_elements { get; set; }

        public List<ElementPairDto> wall_clashing_element_pair { get; set; }

        public List<ElementPairDto> wall_enclosed_elements { get; set; }

    }
    public class MhatProjectDto
    {

        public MhatDataDto mhat { get; set; }
    }
}
