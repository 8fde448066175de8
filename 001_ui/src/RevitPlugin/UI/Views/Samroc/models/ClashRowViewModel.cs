/*
 * Defines the read-only shape of one clash row: the same fields the clash engine fills for each
 * pair, plus why the clash counts as new.
 */
using Cymevio.Core.Exceptions;
using Cymevio.Core.Geometry;
using DataStructure.Calvefen;
using MCP;
using Newtonsoft.Json;
using System.Text.Json.Serialization;
using System.Windows.Controls;
using RevitPlugin_Solvivo_rest.data.dto;

namespace RevitPlugin.UI.Views.Samroc.models
{
    public enum NewClashDueTo
    {
        Default,
        Algo,
        Deletion
    }

    public interface IClashRow
	{
		string Element1Uid { get; }
		string Element2Uid { get; }
		long Element1Id { get; }
		long Element2Id { get; }
		/// <summary>
		/// Engine severities are whole millimetres rounded up, or -1 for pairs cached as
		/// non-clashing.
		/// </summary>
		double SeverityMm { get; }
		string File1 { get; }
		string File2 { get; }
		string Category1 { get; }
		string Category2 { get; }

        // Extra fields:
        NewClashDueTo DueTo { get; }
    }
}
