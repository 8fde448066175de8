/*
 * Declares the carriers for telling the backend which elements changed. ClashPairDTO holds two
 * element IDs that start as empty strings rather than null. HubarocUpdationDto keeps deleted,
 * modified and added IDs plus updated project data in static members shared by every caller.
 * HubarocToSendForUpdationDto holds the same four members per instance.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using System.Net.WebSockets;
using Newtonsoft.Json;
using Autodesk.Revit.DB.Mechanical;
using RevitPlugin.commands;
using Run;
using WebSocketMessageType = System.Net.WebSockets.WebSocketMessageType;
using WebSocketState = System.Net.WebSockets.WebSocketState;
using Autodesk.Revit.UI;
using Run.Services;
using MessageBox = System.Windows.Forms.MessageBox;

namespace RevitPlugin.UI.Views.Samroc.helpers
{
    public sealed class ClashPairDTO
    {
        public string e1 { get; set; }
        public string e2 { get; set; }

        public ClashPairDTO()
        {
            e1 = string.Empty;
            e2 = string.Empty;
        }
    }

    public static class HubarocUpdationDto
    {
        /// <summary>
        /// These sets are static and mutable, so entries persist for the life of the process until
        /// some caller clears them; Gate is the single shared object for locking around them.
        /// </summary>
        public static HashSet<string> DeletedUids = new HashSet<string>();
        public static HashSet<string> ModifiedUids = new HashSet<string>();
        public static HashSet<string> AddedUids = new HashSet<string>();
        public static ProjectDataDTO UpdatedProjectData = new ProjectDataDTO();
        public static readonly object Gate = new object();
    }
    
    public class HubarocToSendForUpdationDto
    {
        public HashSet<string> DeletedUids = new HashSet<string>();
        public HashSet<string> ModifiedUids = new HashSet<string>();
        public HashSet<string> AddedUids = new HashSet<string>();
        public ProjectDataDTO UpdatedProjectData { get; set; } = new ProjectDataDTO();
    }

}
