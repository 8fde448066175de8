using Cymevio.Core.Detection;
using Cymevio.Core.DTO;
using Cymevio.Core.Exceptions;
using Cymevio.Core.Geometry;
using Cymevio.Core.SpatialIndex;
using DataStructure.Calvefen;
using MCP;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Cymevio.Core.Api
{
	internal class CymevioContext
	{
		public ConcurrentDictionary<string, List<(Triangle Triangle, Vec3 Normal, List<(Vec3 P1, Vec3 P2)> LineSegments)>> Triangles = new();
		public ConcurrentDictionary<string, List<FaceData>> Faces = new();
		public ConcurrentDictionary<string, BoundingBox> BoundingBoxes = new();
		public ConcurrentDictionary<string, HashSet<string>> Connected = new();

		public ConcurrentDictionary<string, string> Categories = new();
		public ConcurrentDictionary<string, long> Conversion = new();
		public ConcurrentDictionary<string, string> FileNames = new();

		public RTree3D SpatialIndex = new RTree3D(4);
		public ConcurrentDictionary<(string, string), double> ClashMap = new();

		public volatile bool isDirty;
	}


	public class CymevioEngine : IDisposable
	{
		private CymevioContext _ctx;

		private readonly double _activeToleranceMm;
		private readonly HashSet<string> _elementCreatedSet;
		private readonly HashSet<string> _elementUpdatedSet;

		// Pluggable getter for element data. Decouples CymevioEngine from RevitElement registry.
		private readonly Func<string, ElementData> _elementDataGetter;

		private static CymevioEngine _instance;
		private static readonly object _instanceLock = new object();

		/// <summary>
		/// Initializes and returns the singleton instance of the CymevioEngine class.
		/// </summary>
		/// <param name="activeToleranceMm">The active tolerance in millimeters to define the threshold for clash detection.</param>
		/// <param name="elementDataGetter">Delegate that retrieves element geometry data by element ID.</param>
		public static CymevioEngine GetInstance(double activeToleranceMm, Func<string, ElementData> elementDataGetter)
		{
			if (_instance == null)
			{
				lock (_instanceLock)
				{
					if (_instance == null)
					{
						_instance = new CymevioEngine(activeToleranceMm, elementDataGetter);
					}
				}
			}
			return _instance;
		}

		/// <summary>
		/// Disposes the current singleton instance of CymevioEngine by clearing collections and resetting references.  
		/// Call this method when the instance is no longer needed to release resources.
		/// </summary>
		public static void ResetCymevioEngine()
		{
			if (_instance == null) return;
			lock (_instanceLock)
			{
				if (_instance != null)
				{
					_instance.Dispose();
					_instance = null;
				}
			}
		}

		// Locking mechanism
		object _cymevioLock = new object();

		/// <summary>
		/// Initializes a new instance of the CymevioEngine class with the specified active tolerance in millimeters and an element data getter delegate.
		/// </summary>
		/// <param name="activeToleranceMm">The active tolerance in millimeters used for clash detection calculations. Must be greater than or equal to zero.</param>
		/// <param name="elementDataGetter">A function that retrieves element geometry data for a given element ID. Cannot be null.</param>
		/// <exception cref="ArgumentNullException">Thrown if elementDataGetter is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException">Thrown if activeToleranceMm is less than zero.</exception>
		private CymevioEngine(double activeToleranceMm, Func<string, ElementData> elementDataGetter)
		{
			if (elementDataGetter == null) throw new ArgumentNullException(nameof(elementDataGetter));
			if (activeToleranceMm < 0) throw new ArgumentOutOfRangeException(nameof(activeToleranceMm));

			_activeToleranceMm = Math.Max(0d, activeToleranceMm);
			_elementCreatedSet = new HashSet<string>();
			_elementUpdatedSet = new HashSet<string>();
			_elementDataGetter = elementDataGetter;
			_ctx = new CymevioContext();
		}

		/// <summary>
		/// Retrieves element geometry data using the configured element data getter.
		/// </summary>
		/// <param name="elementId">The ID of the element to retrieve.</param>
		/// <returns>The element data containing geometry information, or null if not found.</returns>
		public ElementData GetElementData(string elementId)
		{
			try
			{
				return _elementDataGetter(elementId);
			}
			catch (Exception)
			{
				return null;
			}
		}
		/// <summary>
		/// Verifies a list of element pairs by checking whether they meet the specified minimum severity threshold for clashing.
		/// </summary>
		/// <param name="clashList">A list of pairs of element identifiers to be checked for clashing. Each tuple contains two element identifiers representing a potential clash. If null, an empty set is returned.</param>
		/// <param name="severityMm">The minimum severity threshold, in millimeters, required for a pair to be considered clashing.</param>
		/// <returns>A set of pairs from the input list that meet or exceed the specified severity threshold for clashing. Returns an empty set if <paramref name="clashList"/> is null.</returns>
		public HashSet<(string, string)> verifyClashList(List<(string, string)> clashList, double severityMm)
		{
			if (clashList == null)
			{
				return new HashSet<(string, string)>();
			}

			HashSet<(string, string)> clashTotalverified = new HashSet<(string, string)>();
			foreach (var (e1, e2) in clashList)
			{
				if (e1 == null || e2 == null)
				{
					continue;
				}

				ElementData e1Data = null;
				ElementData e2Data = null;
				if ((_elementCreatedSet.Contains(e1) || _elementUpdatedSet.Contains(e1)))
				{
					e1Data = GetElementData(e1);
					ElementCreated(new List<ElementData> { e1Data });
				}
				if ((_elementCreatedSet.Contains(e2) || _elementUpdatedSet.Contains(e2)))
				{
					e2Data = GetElementData(e2);
					ElementCreated(new List<ElementData> { e2Data });
				}


				if ((e1Data != null || e2Data != null) && _ctx.Triangles.ContainsKey(e1) && _ctx.Triangles.ContainsKey(e2))
				{
					if (IsClashing(e1, e2, severityMm))
					{
						clashTotalverified.Add((e1, e2));
					}
				}
				else
				{
					if (_ctx.ClashMap.TryGetValue(Canonical(e1, e2), out var val))
					{
						{
							if (val >= severityMm)
							{
								clashTotalverified.Add((e1, e2));
							}
						}
					}
				}
			}
			return clashTotalverified;
		}

		/// <summary>
		/// Registers newly created Revit elements for clash detection and includes them in all subsequent analysis operations.
		/// </summary>
		/// <param name="elements">A list of Revit elements to be added. Elements already present are re-indexed.</param>
		public void ElementCreated(List<ElementData> elements)
		{
			if (elements == null)
			{
				McpLogger.Log($"ElementCreated: elements is null");
				return;
			}

			foreach (var e in elements)
			{
				_ctx.isDirty = true;
				if (e?.ElementId == null)
				{
					McpLogger.Log($"ElementCreated: element.ElementId is null");
					continue;
				}

				if (_ctx.Triangles.ContainsKey(e.ElementId))
				{
					RemoveElement(e.ElementId);
				}

				if (!_elementCreatedSet.Contains(e.ElementId))
				{ _elementCreatedSet.Add(e.ElementId); }
				_elementUpdatedSet.Remove(e.ElementId);

				IndexElement(e);
			}
		}

		/// <summary>
		/// Registers one or more Revit elements as updated, re-indexing them and removing cached clash results involving them.
		/// </summary>
		/// <param name="elements">A list of Revit elements that have been updated. Only elements with a valid ElementId are processed.</param>
		public void ElementUpdated(List<ElementData> elements)
		{
			if (elements == null) return;
			var ids = new HashSet<string>();

			foreach (var e in elements)
			{
				if (e?.ElementId != null)
				{
					_ctx.isDirty = true;
					_elementUpdatedSet.Add(e.ElementId);
					_elementCreatedSet.Remove(e.ElementId);

					RemoveElement(e.ElementId);
					IndexElement(e);
					ids.Add(e.ElementId);
				}
			}

			// purge clash cache entries involving updated elements
			foreach (var key in _ctx.ClashMap.Keys.Where(k => ids.Contains(k.Item1) || ids.Contains(k.Item2)).ToList())
			{
				_ctx.ClashMap.TryRemove(key, out _);
			}
		}


		/// <summary>
		/// Removes the specified Revit elements from all internal data structures by their unique identifiers.
		/// </summary>
		/// <param name="elementIds">A list of element IDs representing the Revit elements to be removed. Any element not found is ignored.</param>
		public void ElementDeleted(List<string> elementIds)
		{
			if (elementIds == null) return;
			foreach (var id in elementIds)
			{
				_ctx.isDirty = true;
				_elementCreatedSet.Remove(id);
				_elementUpdatedSet.Remove(id);
				RemoveElement(id);
			}
		}

		/*  MAIN API  */

		/// <summary>
		/// Determines whether the two elements clash at a severity bigger than or equal to the specified millimeter threshold.
		/// </summary>
		/// <param name="e1">The ID of the first element to check for clashing.</param>
		/// <param name="e2">The ID of the second element to check for clashing.</param>
		/// <param name="severityMm">The clashing severity, in millimeters.</param>
		/// <returns><see langword="true"/> if the elements clash at the specified millimeter threshold; otherwise, <see langword="false"/>.</returns>
		/// <exception cref="NoSuchElementException">Thrown if one or both of the specified elements do not exist.</exception>
		public bool IsClashing(string e1, string e2, double severityMm)
		{
			EnsureExists(e1);
			EnsureExists(e2);
			return GetOrComputeSeverity(e1, e2) >= severityMm;
		}

		/// <summary>
		/// Retrieves a list of element identifier pairs that are considered clashing based on the specified severity threshold.
		/// </summary>
		/// <param name="severityMm">The minimum severity, in millimeters, required for two elements to be considered clashing. Only elements with a clash severity greater than or equal to this value are included.</param>
		/// <param name="elementAValidator">A function that determines whether a given element should be considered as element A in the clash list.</param>
		/// <param name="elementBValidator">A function that determines whether a given element should be considered as element B in the clash list.</param>
		/// <returns>A list of tuples, where each tuple contains the identifiers of two elements that meet the clashing criteria.</returns>
		public List<(string, string)> ClashList(double severityMm, Func<string, bool> elementAValidator, Func<string, bool> elementBValidator)
		{
			lock (_cymevioLock)
			{
				if (_ctx.isDirty)
				{
					// Compute any clashes that are not yet in the clash map
					McpLogger.Log("Computing all clashes");
					ComputeAllClashes(elementAValidator, elementBValidator);
					_ctx.isDirty = false; // Reset the dirty flag after computing clashes
				}
				return _ctx.ClashMap.Where(kv => kv.Value >= severityMm
										&& (elementAValidator(kv.Key.Item1) && elementBValidator(kv.Key.Item2) || elementAValidator(kv.Key.Item2) && elementBValidator(kv.Key.Item1)))
									.Select(kv => kv.Key)
									.ToList();
			}
		}

		/// <summary>
		/// Retrieves a list of detailed information about clashes that meet or exceed a specified severity threshold,
		/// considering the given element validators.     
		/// </summary>
		/// <param name="severityMm">The minimum severity, in millimeters, required for a clash to be included in the result list. Only clashes with a severity greater than or equal to this value are returned.</param>
		/// <param name="elementAValidator">Filter function to determine which elements should be considered as element A.</param>
		/// <param name="elementBValidator">Filter function to determine which elements should be considered as element B.</param>
		/// <returns>A list of <see cref="CymevioClashInfo"/> objects containing detailed information for each clash that passes all specified filters. The list will be empty if no clashes are found.</returns>
		public List<CymevioClashInfo> CymevioClashInfoList(
			double severityMm,
			Func<string, bool> elementAValidator,
			Func<string, bool> elementBValidator
		)
		{
			lock (_cymevioLock)
			{
				var result = new List<CymevioClashInfo>();
				foreach (var pair in ClashList(severityMm, elementAValidator, elementBValidator))
				{
					var (e1, e2) = elementAValidator(pair.Item1) && elementBValidator(pair.Item2) ? pair : (pair.Item2, pair.Item1);
					if (elementAValidator(e1) && elementBValidator(e2))
					{
						result.Add(new CymevioClashInfo
						{
							Element1Uid = e1,
							Element2Uid = e2,
							Element1Id = _ctx.Conversion.TryGetValue(e1, out var n1) ? n1 : 0,
							Element2Id = _ctx.Conversion.TryGetValue(e2, out var n2) ? n2 : 0,
							SeverityMm = GetSeverity(e1, e2),
							File1 = _ctx.FileNames.TryGetValue(e1, out var f1) ? f1 : string.Empty,
							File2 = _ctx.FileNames.TryGetValue(e2, out var f2) ? f2 : string.Empty,
							Category1 = _ctx.Categories.TryGetValue(e1, out var c1) ? c1 : string.Empty,
							Category2 = _ctx.Categories.TryGetValue(e2, out var c2) ? c2 : string.Empty,
						});
					}
				}
				return result;
			}
		}

		/// <summary>
		/// Retrieves a set of unique file names associated with the elements.
		/// </summary>
		/// <returns>
		/// A set of strings representing the unique file names of the elements.
		/// </returns>
		public HashSet<string> GetAllFileNames()
		{
			lock (_cymevioLock)
			{
				var uniqueFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
				foreach (var fileName in _ctx.FileNames.Values)
				{
					if (!string.IsNullOrWhiteSpace(fileName))
					{
						uniqueFiles.Add(fileName);
					}
				}
				return uniqueFiles;
			}
		}

		/// <summary>
		/// Gets a list of element IDs that are clashing with the specified element ID based on the provided severity threshold and filters.
		/// </summary>
		/// <param name="elementId">The ID of the element to check for clashes</param>
		/// <param name="severityMm">The minimum severity in millimeters to consider a clash valid</param>
		/// <param name="elementAValidator">Filter function to determine if the element should be considered</param>
		/// <param name="elementBValidator">Filter function to determine if a candidate clashing element should be considered</param>
		/// <returns>A list of clashing element IDs.</returns>
		public List<string> ClashList(
			string elementId,
			double severityMm,
			Func<string, bool> elementAValidator,
			Func<string, bool> elementBValidator
		)
		{
			EnsureExists(elementId);
			if (!elementAValidator(elementId))
			{
				return new List<string>();
			}
			ComputeClashesForElement(elementId, false, elementBValidator);

			var others = _ctx.ClashMap.Where(kv => kv.Value >= severityMm && (kv.Key.Item1 == elementId || kv.Key.Item2 == elementId)).Select(kv => kv.Key.Item1 == elementId ? kv.Key.Item2 : kv.Key.Item1).Where(elementBValidator).ToList();
			return others;
		}

		/// <summary>
		/// Returns the clash severity of the two elements in millimetres.  
		/// A return value of <c>-1</c> indicates that the elements are not clashing.
		/// </summary>
		/// <returns>The clashing severity (as maximum depth) between the two elements in millimetres, or <c>-1</c> if there is no clash.</returns>
		public double GetSeverity(string e1, string e2)
		{
			(string , string) pair = Canonical(e1, e2);
			if (!_ctx.ClashMap.TryGetValue(pair, out var sev) )
				return -1;
			return sev;
		}

		/* INTERNAL HELPERS */
		/// <summary>
		/// Indexes the specified element by processing its geometry and storing relevant metadata for spatial queries and lookups.
		/// </summary>
		/// <param name="e">The element data to index. Must not be null.</param>
		private void IndexElement(ElementData e)
		{
			McpLogger.Log($"Indexing element: {e.ElementId}");

			_ctx.Triangles[e.ElementId] = e.TriangleList ?? new List<(Triangle, Vec3, List<(Vec3, Vec3)>)>();
			_ctx.Faces[e.ElementId] = e.Faces ?? new List<FaceData>();
			_ctx.BoundingBoxes[e.ElementId] = e.BoundingBox;
			_ctx.Connected[e.ElementId] = e.ConnectedElements ?? new HashSet<string>();
			_ctx.Categories[e.ElementId] = e.ElementCategory ?? string.Empty;
			_ctx.Conversion[e.ElementId] = e.ElementIdInt;
			_ctx.FileNames[e.ElementId] = e.FileName ?? string.Empty;

			if (e.BoundingBox != null)
				_ctx.SpatialIndex.Insert(e.BoundingBox, e.ElementId);
		}

		/// <summary>
		/// Removes an element and all associated geometry, metadata, and clash results from the internal index.
		/// </summary>
		/// <param name="id">The unique identifier of the element to remove. Null is ignored.</param>
		private void RemoveElement(string id)
		{
			if (id == null) return;

			_ctx.Triangles.TryRemove(id, out _);
			_ctx.Faces.TryRemove(id, out _);
			_ctx.BoundingBoxes.TryRemove(id, out _);
			_ctx.Connected.TryRemove(id, out _);
			_ctx.Categories.TryRemove(id, out _);
			_ctx.Conversion.TryRemove(id, out _);
			_ctx.SpatialIndex.Remove(id);
			_ctx.FileNames.TryRemove(id, out _);

			// invalidate cached clashes with this element
			foreach (var key in _ctx.ClashMap.Keys.Where(k => k.Item1 == id || k.Item2 == id).ToList())
				_ctx.ClashMap.TryRemove(key, out _);
		}

		/// <summary>
		/// Calculates or retrieves the cached clashing severity depth between two clashing elements.
		/// </summary>
		/// <param name="e1">The identifier of the first element to compare.</param>
		/// <param name="e2">The identifier of the second element to compare. The order of elements does not affect the result.</param>
		/// <returns>The maximum penetration depth between the specified elements.</returns>
		private double GetOrComputeSeverity(string e1, string e2)
		{
			var pair = Canonical(e1, e2);
			if (_ctx.ClashMap.TryGetValue(pair, out var val))
				return val;

			// Connected elements are not treated as clashing
			if (_ctx.Connected.TryGetValue(e1, out var neigh) && neigh.Contains(e2))
			{
				_ctx.ClashMap[pair] = -1;
				return -1;
			}

			var sev = ClashDetection.ComputeClash(_ctx.Triangles[e1], _ctx.Triangles[e2], _ctx.Faces[e1], _ctx.Faces[e2],
			_ctx.BoundingBoxes[e1], _ctx.BoundingBoxes[e2], _activeToleranceMm,
			_ctx.Categories.TryGetValue(e1, out var catA) ? catA : null,
			_ctx.Categories.TryGetValue(e2, out var catB) ? catB : null, out double totalClash);

			double clashDepth;
			if (sev)
			{
				clashDepth = Math.Ceiling(totalClash > 0 ? totalClash : Math.Max(1.0, _activeToleranceMm));
			}else
			{
				clashDepth = -1;
			}
			_ctx.ClashMap[pair] = clashDepth;
			return clashDepth;

		}


		/// <summary>
		/// Computes and caches all clash pairs among created or updated elements that match the specified filters.
		/// </summary>
		/// <param name="elementAValidator">A function that specifies which elements are considered elements of interest. Only elements for which this function returns <see langword="true"/> are evaluated.</param>
		/// <param name="elementBValidator">A function that specifies which elements are considered potential clashing elements. Only elements for which this function returns <see langword="true"/> are evaluated.</param>
		private void ComputeAllClashes(Func<string, bool> elementAValidator, Func<string, bool> elementBValidator)
		{
			var elementIds = _elementCreatedSet.Union(_elementUpdatedSet).ToList();
			McpLogger.Log($"Computing all clashes for {elementIds.Count} elements");

			try
			{
				Parallel.ForEach(elementIds, (e1ID) =>
				{
					try
					{
						if (!elementAValidator(e1ID)) return;

						// Determine elements to consider near e1
						ComputeClashesForElement(e1ID, skipDuplicatePairs: true, elementBValidator);
					}
					catch (Exception ex)
					{
						CymevioLogger.WriteLog($"Parallel clash sweep failed for {e1ID}: {ex.Message}");
						throw; // rethrow so outer handler can log
					}
				});

				_elementCreatedSet.Clear();
				_elementUpdatedSet.Clear();
			}
			catch (AggregateException aex)
			{
				foreach (var ex in aex.Flatten().InnerExceptions)
					CymevioLogger.WriteLog($"ComputeAllClashes parallel error: {ex.ToString()}");

				CymevioLogger.WriteLog("Retrying ComputeAllClashes sequentially.");
			}
			catch (Exception ex)
			{
				CymevioLogger.WriteLog($"ComputeAllClashes error: {ex.ToString()}");
			}
		}

		/// <summary>
		/// Computes and registers clash detection results between the specified element and nearby elements within its bounding box context.
		/// </summary>
		/// <param name="elementId">The identifier of the element to analyze for clashes.</param>
		/// <param name="skipDuplicatePairs">true to skip pairs of the element with itself; otherwise, false.</param>
		private void ComputeClashesForElement(string elementId, bool skipDuplicatePairs, Func<string, bool> elementBValidator)
		{
			if (!_ctx.BoundingBoxes.TryGetValue(elementId, out var box)) return;

			foreach (var (_, id2) in _ctx.SpatialIndex.Query(box))
			{
				if (id2 == elementId) continue;
				if (!elementBValidator(id2)) continue;
				if (!_ctx.Triangles.ContainsKey(id2)) continue;

				if (skipDuplicatePairs && string.Equals(elementId, id2, StringComparison.Ordinal))
					continue;

				var pair = Canonical(elementId, id2);
				if (_ctx.ClashMap.ContainsKey(pair)) continue;

				try
				{
					GetOrComputeSeverity(elementId, id2);
				}
				catch (Exception ex)
				{
					if (ex is AggregateException aex)
					{
						foreach (var inner in aex.Flatten().InnerExceptions)
						{
							CymevioLogger.WriteLog($"Error computing clash ({elementId},{id2}) inner: {inner.ToString()}");
						}
					}
					else
					{
						CymevioLogger.WriteLog($"Error computing clash ({elementId},{id2}): {ex.ToString()}");
					}
				}
				
			}
		}

		private bool IsFileInSet(string fileName, ISet<string> setOfFiles)
		{
			if(setOfFiles == null)
			{
				return true;
			}
			return setOfFiles.Contains(fileName);
		}

		/// <summary>
		/// Returns a tuple with the specified element identifiers in canonical (lexicographically ordered) sequence.
		/// </summary>
		/// <param name="a">The first element identifier to include in the canonicalized tuple.</param>
		/// <param name="b">The second element identifier to include in the canonicalized tuple.</param>
		/// <returns>A tuple containing the two element identifiers, ordered so that the first item is less than or equal to the second.</returns>
		private static (string, string) Canonical(string a, string b) =>
			string.Compare(a, b, StringComparison.Ordinal) < 0 ? (a, b) : (b, a);

		/// <summary>
		/// Ensures that an element with the specified identifier exists in the current context.
		/// </summary>
		/// <param name="id">The unique identifier of the element to check for existence.</param>
		/// <exception cref="NoSuchElementException">Thrown if the element with the specified identifier does not exist.</exception>
		private void EnsureExists(string id)
		{
			if (!_ctx.Triangles.ContainsKey(id))
				throw new NoSuchElementException(id);
		}

		/// <summary>
		/// Disposes the current singleton instance of CymevioEngine by clearing collections and resetting references.  
		/// Call this method when the instance is no longer needed to release resources.
		/// </summary>
		public void Dispose()
		{
			lock (_instanceLock)
			{
				if (_instance != null)
				{
					_ctx.Triangles.Clear();
					_ctx.Faces.Clear();
					_ctx.BoundingBoxes.Clear();
					_ctx.Connected.Clear();
					_ctx.Categories.Clear();
					_ctx.Conversion.Clear();
					_ctx.SpatialIndex = null;
					_ctx.FileNames.Clear();
					_ctx.ClashMap.Clear();

					_elementCreatedSet.Clear();
					_elementUpdatedSet.Clear();

					_instance = null;
				}
			}
		}
	}
}
