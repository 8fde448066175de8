using System.Collections.Generic;

namespace Run
{
    /// <summary>
    /// Predicted coordinates returned by the backend (GET api/revit/FinalResult, Hubaroc "move"):
    /// element unique id → MinX, MinY, MinZ, MaxX, MaxY, MaxZ.
    /// </summary>
    public class CoordinatesDto
    {
        /// <summary>
        /// Inner keys are the six bound names; a missing key is not defaulted here.
        /// </summary>
        public Dictionary<string, Dictionary<string, double>> Coordinates { get; set; } = new Dictionary<string, Dictionary<string, double>>();

        /// <summary>Tokens the backend deducted for this prediction.</summary>
        public int TokensDeducted { get; set; }
    }
}
