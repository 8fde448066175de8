using System;
using System.IO;
using System.Collections.Generic;

using Run;
using Newtonsoft.Json;

using MessageBox = System.Windows.Forms.MessageBox;

namespace IxsaVik.DataStructure
{
    public class ElementDataExport
    {
        public string Category;

        public double[] Min { get; set; }
        public double[] Max { get; set; }

        public int ElementSystem { get; set; }
        public long ElementId { get; set; }

        public Run.OBBSerializable OBB { get; set; }
        public string ElementUniqueId { get; set; }

        /// <summary>
        ///  Add a bounding box to the element
        /// </summary>
        /// <param name="cuboid"> Cuboid object</param>
        /// <returns> ElementDataExport object </returns>
        public ElementDataExport AddBoundingBox(Cuboid cuboid)
        {
            try
            {
                this.Min = new double[3] { cuboid.MinX, cuboid.MinY, cuboid.MinZ };
                this.Max = new double[3] { cuboid.MaxX, cuboid.MaxY, cuboid.MaxZ };
                this.ElementUniqueId = cuboid.Id;
                return this;
            }
            catch (Exception ex)
            {
                throw new Exception("Error while adding bounding box: " + ex.Message);
            }
        }

        /// <summary>
        ///  Add an element unique id to the element
        /// </summary>  
        /// <param name="elementUID"> Element unique id</param>
        /// <returns> ElementDataExport object </returns>
        public ElementDataExport AddElementUniqueId(string elementUID)
        {
            try
            {
                this.ElementUniqueId = elementUID;
                return this;
            }
            catch (Exception ex)
            {
                throw new Exception("Error while adding element unique id: " + ex.Message);
            }
        }

        /// <summary>
        ///  Add an element id to the element
        /// </summary>  
        /// <param name="elementId"> Element id</param>
        /// <returns> ElementDataExport object </returns>
        public ElementDataExport AddElementId(long elementId)
        {
            try
            {
                this.ElementId = elementId;
                return this;
            }
            catch (Exception ex)
            {
                throw new Exception("Error while adding element id: " + ex.Message);
            }
        }

        /// <summary>
        ///  Export the element data to a JSON file
        /// </summary>
        /// <param name="filePath"> File path</param>
        /// <param name="data"> List of ElementDataExport objects</param>
        public static void ExportToLocation(string filePath, List<ElementDataExport> data)
        {
            try
            {
                string? directoryPath = Path.GetDirectoryName(filePath);
                if (!string.IsNullOrEmpty(directoryPath) && !Directory.Exists(directoryPath))
                {
                    Directory.CreateDirectory(directoryPath);
                }

                string jsonString = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(filePath, jsonString);
            }
            catch (Exception ex)
            {
                throw new Exception("Error while exporting to location: " + ex.Message);
            }
        }
    }
}
