using System;
using System.Collections.Generic;
using System.Linq;

namespace DataStructure.Dsu
{
/// <summary>
/// Generic DSU (Disjoint Set Union) where each component carries its own data.
/// When two components are merged, their data is combined by the merger.
/// </summary>
/// <typeparam name="Id">Any type that can serve as an id (Guid, string, int, etc.)</typeparam>
/// <typeparam name="T">Your custom data type for each cluster</typeparam>
    public class Dsu<Id, T>
    {
        // Stores data for each element id (set once, retrieved often)
        private readonly Dictionary<Id, DsuNode<Id, T>> _idToValueMapping;

        // Stores the leader for each element id (very hot, keep fast: Dictionary lookup)
        private readonly Dictionary<Id, Id> _leader;

        // data structure for the list of all the elements connected to a particular component, we only need the component on and not the data, as that can easily be found from dictionary (_idToValueMapping)
        private readonly Dictionary<int, List<Id>> _connectedComponent;

        // id to componentId mapping, so operation O(1)
        private readonly Dictionary<Id, int> _idToComponentIdMapping;

        /// <summary>
        /// The same comparer is used by every Id-keyed dictionary and by the root check, so "same
        /// id" means the same thing everywhere.
        /// </summary>
        private readonly IEqualityComparer<Id> _comparer;

        /// <summary>
        /// Only ever increases, so a component id dropped by a merge is never reused. After merges
        /// the surviving ids are not contiguous.
        /// </summary>
        private int _componentIdCounter;

        // how the data is to be merged
        private readonly Func<DsuNode<Id, T>, DsuNode<Id, T>, T> _merger;

        /// <summary>
        /// Number of components that, we can keep track of
        /// </summary>
        public int ComponentCount { get; private set; }

        /// <summary>
        /// Creates a DSU instance, where we need a merger for the components while merging them
        /// </summary>
        /// <param name="merger"></param>
        /// <param name="comparer"></param>
        public Dsu(
            Func<DsuNode<Id, T>, DsuNode<Id, T>, T> merger,
            IEqualityComparer<Id> comparer = null)
        {
            // A missing merger fails here, at construction, instead of on the first Merge.
            _merger = merger ?? throw new ArgumentNullException(nameof(merger));
            _comparer = comparer ?? EqualityComparer<Id>.Default;

            _idToValueMapping = new Dictionary<Id, DsuNode<Id, T>>(_comparer);
            _leader = new Dictionary<Id, Id>(_comparer);
            // Keyed by the int component id, so it uses the default int comparer rather than
            // _comparer.
            _connectedComponent = new Dictionary<int, List<Id>>();
            _idToComponentIdMapping = new Dictionary<Id, int>(_comparer);

            _componentIdCounter = 0;

            ComponentCount = 0;
        }

        /// <summary>
        /// Add a node with data into the component
        /// </summary>
        /// <param name="id"></param>
        /// <param name="data"></param>
        public void AddNode(Id id, T data)
        {
            // Adding an id twice is ignored: the first data is kept and the new data is dropped.
            if (_idToValueMapping.ContainsKey(id)) return;

            _idToValueMapping[id] = new DsuNode<Id, T>(id, data, 1);
            _leader[id] = id;
            _idToComponentIdMapping[id] = _componentIdCounter;
            _connectedComponent[_componentIdCounter] = new List<Id>() { id };
            ComponentCount++;
            _componentIdCounter++;

        }

        /// <summary>
        /// Returns the leader id of the component containing id
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="KeyNotFoundException"></exception>
        private Id GetLeader(Id id)
        {
            if (!_leader.ContainsKey(id))
                throw new KeyNotFoundException("Id does not belong to DSU");

            var cur = id;

            // Find root (relies on the leader of the root to point to itself)
            while (!_comparer.Equals(cur, _leader[cur]))
            {
                // Path halving: each visited id is pointed at its grandparent, which shortens
                // later lookups. The loop stops at the root, whose leader is itself.
                _leader[cur] = _leader[_leader[cur]];
                cur = _leader[cur];
            }
            return cur;
        }

        /// <summary>
        /// This function represents the union operation in DSU. 
        /// It merges two sets together if their parents are not euqal
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public bool Merge(Id u, Id v)
        {
            // Either id never added throws KeyNotFoundException here, before anything changes.
            u = GetLeader(u);
            v = GetLeader(v);

            if (_comparer.Equals(u, v)) return false;

            // Only a leader's entry holds the current merged data and size. Entries of ids that
            // are no longer leaders keep old values.
            DsuNode<Id, T> nodeU = _idToValueMapping[u];
            DsuNode<Id, T> nodeV = _idToValueMapping[v];

            // Union by size, and a tie keeps u as leader. Example: sizes 3 and 5 make v the leader
            // with size 8.
            if (nodeU.Size < nodeV.Size)
            {
                return MergeInto(v, u, nodeV, nodeU);
            }

            return MergeInto(u, v, nodeU, nodeV);
        }

        /// <summary>
        /// To make the two nodes merge into a single node, with the data being merged too
        /// </summary>
        /// <param name="newLeader"></param>
        /// <param name="oldLeader"></param>
        /// <param name="newLeaderNode"></param>
        /// <param name="oldLeaderNode"></param>
        /// <returns></returns>
        private bool MergeInto(
            Id newLeader,
            Id oldLeader,
            DsuNode<Id, T> newLeaderNode,
            DsuNode<Id, T> oldLeaderNode)
        {
            // oldLeader stops being a root. Its node entry stays in _idToValueMapping but is no
            // longer read, because every lookup goes through GetLeader.
            _leader[oldLeader] = newLeader;

            // The merger always gets the larger component's node first. That order follows size,
            // not the order given to Merge.
            var mergedData = _merger(newLeaderNode, oldLeaderNode);

            int newSize = newLeaderNode.Size + oldLeaderNode.Size;

            // The leader gets a new node object; the previous node instances are left as they
            // were.
            _idToValueMapping[newLeader] = new DsuNode<Id, T>(newLeader, mergedData, newSize);

            // first updating the dictionary for id to component
            int newComponentId = _idToComponentIdMapping[newLeader];
            // Component ids are read from the two leaders. After the loop below, every member of
            // the absorbed list maps to newComponentId.
            int oldComponentId = _idToComponentIdMapping[oldLeader];
            List<Id> newList = _connectedComponent[oldComponentId];
            // Only the smaller list is copied and relabelled. An id therefore moves at most about
            // log2(n) times; with n = 8 that is 3 moves.
            _connectedComponent[newComponentId].AddRange(newList);
            foreach (Id id in newList)
            {
                _idToComponentIdMapping[id] = newComponentId;
            }
            // updating the connected component
            _connectedComponent.Remove(oldComponentId);

            // Each successful merge removes exactly one component.
            ComponentCount--;

            return true;
        }

        /// <summary>
        /// Checks is u and v both belong to the same component
        /// </summary>
        /// <param name="u"></param>
        /// <param name="v"></param>
        /// <returns></returns>
        public bool BelongsToSameComponent(Id u, Id v)
            => _comparer.Equals(GetLeader(u), GetLeader(v));

        /// <summary>
        /// Returns the data of the component in which the given id belongs to
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public T GetDataOfComponent(Id id) => _idToValueMapping[GetLeader(id)].AdditionalData;

        /// <summary>
        /// Returns the size of the component in which the given id belongs to
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public int GetSizeOfComponent(Id id) => _idToValueMapping[GetLeader(id)].Size;

        /// <summary>
        /// Returns the numbers of components we have updated in the system
        /// </summary>
        /// <returns></returns>
        public int GetNumberOfComponents() => ComponentCount;
        /// <summary>
        /// Returns all the nodes in the component to which curr belongs to
        /// </summary>
        /// <param name="id"></param>
        /// <returns></returns>
        public IReadOnlyList<Id> GetAllElementOfComponent(Id id)
        {
            // GetLeader runs first, so an unknown id throws the DSU's KeyNotFoundException.
            int componentId = _idToComponentIdMapping[GetLeader(id)];
            // This is a read-only view over the live list, so later merges into this component
            // show up in it.
            return _connectedComponent[componentId].AsReadOnly();
        }

        /// <summary>
        /// Returns all the components in the system
        /// </summary>
        /// <returns></returns>
        public IReadOnlyList<IReadOnlyList<Id>> GetAllComponents() => _connectedComponent.Select(x => x.Value.AsReadOnly()).ToList().AsReadOnly();

    }

    /// <summary>
    /// Generic DSU (Disjoint Set Union) for "independent clusters" use-cases.
    /// </summary>
    /// <typeparam name="TId">Any type that can serve as an id (Guid, string, int, etc.)</typeparam>
    public class Dsu<TId>
    {
        // Stores the leader for each element id (very hot, keep fast: Dictionary lookup)
        private readonly Dictionary<TId, TId> _leader;

        // Stores the size only for ids that are roots (set/cluster representatives)
        private readonly Dictionary<TId, int> _size;

        /// <summary>
        /// Shared by both dictionaries and the root checks so that equality stays consistent.
        /// </summary>
        private readonly IEqualityComparer<TId> _comparer;

        /// <summary>
        /// How many independent clusters (sets) exist currently.
        /// </summary>
        public int ComponentCount { get; private set; }

        public Dsu(IEqualityComparer<TId> comparer = null)
        {
            _comparer = comparer ?? EqualityComparer<TId>.Default;

            _leader = new Dictionary<TId, TId>(_comparer);
            // Entries for ids that stop being roots are not removed. Only a root's size is read.
            _size = new Dictionary<TId, int>(_comparer);

            ComponentCount = 0;
        }

        /// <summary>
        /// Add a new element+cluster identified by its id.
        /// If the id already exists, nothing changes.
        /// </summary>
        public void Add(TId id)
        {
            // Adding an existing id is a no-op and does not change ComponentCount.
            if (_leader.ContainsKey(id)) return;

            _leader[id] = id;
            _size[id] = 1;
            ComponentCount++;
        }

        /// <summary>
        /// Find the id of the cluster that contains 'id' (with path compression)
        /// </summary>
        private TId Find(TId id)
        {
            // Unknown ids throw; TryConnected checks first to avoid this.
            if (!_leader.ContainsKey(id))
                throw new KeyNotFoundException("Id does not belong to DSU");

            var cur = id;

            // Find root (relies on the leader of the root to point to itself)
            while (!_comparer.Equals(cur, _leader[cur]))
            {
                // Path compression: leader[cur] = leader[leader[cur]]
                _leader[cur] = _leader[_leader[cur]];
                // Moves straight to the grandparent set just above, which halves the path length
                // each step.
                cur = _leader[cur];
            }
            return cur;
        }

        /// <summary>
        /// Try to union clusters of `a` and `b`.
        /// Union only succeeds if their clusters are in different sets.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool Union(TId a, TId b)
        {
            var ra = Find(a);       // Find root of a
            var rb = Find(b);       // Find root of b

            if (_comparer.Equals(ra, rb)) return false;     // Already in same set

            // Ensure smaller cluster is attached to bigger one
            if (_size[ra] < _size[rb])
            {
                // The smaller root goes under the larger, which keeps trees shallow.
                _leader[ra] = rb;
                _size[rb] += _size[ra];
            }
            else
            {
                // A tie attaches rb under ra. Example: sizes 2 and 2 leave ra as root with size 4.
                _leader[rb] = ra;
                _size[ra] += _size[rb];
            }

            // Decremented only on an actual union; same-set calls return earlier.
            ComponentCount--;
            return true;
        }

        /// <summary>
        /// Checks if a and b belong to the same cluster
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <returns></returns>
        public bool Connected(TId a, TId b)
            => _comparer.Equals(Find(a), Find(b));

        /// <summary>
        /// Safe query: returns false if either id was never added to DSU.
        /// Prevents runtime errors when checking connectivity of unknown ids.
        /// </summary>
        public bool TryConnected(TId a, TId b, out bool areConnected)
        {
            areConnected = false;

            // Checked before Find so that unknown ids return false instead of throwing.
            // areConnected stays false in that case.
            if (!_leader.ContainsKey(a) || !_leader.ContainsKey(b))
                return false;

            areConnected = _comparer.Equals(Find(a), Find(b));

            return true;
        }

        /// <summary>
        /// Returns the size of the cluster that this id belongs to.
        /// </summary>
        public int SizeOf(TId id) => _size[Find(id)];
    }
}
