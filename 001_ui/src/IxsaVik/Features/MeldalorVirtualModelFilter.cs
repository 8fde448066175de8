/*
 * Removes pipe-network elements from the shared model data according to three include flags. An
 * undirected graph is built from GlobalData.ConnectedElements, drainage elements are taken
 * directly from ImmovablePipes, and the sprinkler network is found by walking the graph from
 * sprinkler heads; the remaining movable pipe elements form the water set. Each set is emptied
 * when its include flag is set, the three are unioned, and the union is stripped from elements,
 * connection strings, clash lists and groups under GlobalData.Gate.
 */
using System.Collections.Generic;
using System.Linq;
using Run;

namespace IxsaVik.Features
{
    public static class MeldalorVirtualModelFilter
    {
        /// <summary>
        /// Returns the number of excluded uids. When that number is zero, it returns without taking
        /// the lock, but the three GlobalData.Excluded sets have still been reassigned.
        /// </summary>
        public static int Apply()
        {
            HashSet<string> excluded = BuildExcludedElementSet();
            if (excluded.Count == 0)
            {
                return 0;
            }

            // All removals run inside one lock, so elements, connections, clashes and groups
            // change together; the sets themselves are computed before the lock is taken.
            lock (GlobalData.Gate)
            {
                foreach (string uid in excluded)
                {
                    GlobalData.RemoveElement(uid);
                }

                RemoveExcludedConnections(excluded);
                RemoveExcludedClashes(excluded);
                RemoveExcludedGroups(excluded);
            }

            InputOutput.Log($"MeldalorVirtualModelFilter: Removed {excluded.Count} excluded pipe-category elements.");
            return excluded.Count;
        }

        private static HashSet<string> BuildExcludedElementSet()
        {
            var pipeAdjacency = BuildPipeAdjacency();
            // Drainage seeds are not traversed. Only ImmovablePipes entries that also have a
            // category are taken, so immovable uids unknown to Categories are never excluded.
            var drainageSeeds = GlobalData.ImmovablePipes
                .Where(uid => GlobalData.Categories.ContainsKey(uid))
                .ToHashSet();

            // Starts from every Sprinklers element and spreads through pipes, fittings,
            // accessories and flex pipes, while immovable pipes and non-pipe elements stop the
            // walk. Example: head S links to pipe P, and P links to pump Q and immovable pipe D;
            // the result is {S, P}.
            HashSet<string> sprinklerSystem = TraversePipeSystem(
                GlobalData.Categories
                    .Where(entry => IsSprinklerCategory(entry.Value))
                    .Select(entry => entry.Key),
                pipeAdjacency,
                uid => IsPipeRelated(uid) && !GlobalData.ImmovablePipes.Contains(uid));

            // Each include flag swaps its set for an empty one, which keeps that group in the
            // model.
            GlobalData.ExcludedDrainagePipeUids = GlobalData.IncludeDrainagePipes
                ? new HashSet<string>()
                : drainageSeeds;

            GlobalData.ExcludedSprinklerSystemUids = GlobalData.IncludeSprinklerPipes
                ? new HashSet<string>()
                : sprinklerSystem;

            // The sprinkler set is subtracted even when IncludeSprinklerPipes is true, so
            // sprinkler-connected pipes never land in the water set. Because these seeds already
            // hold every uid the canVisit filter accepts, the traversal returns exactly this seed
            // set.
            var waterSystemSeeds = GlobalData.Categories
                .Where(entry => IsPipeRelated(entry.Key))
                .Where(entry => !GlobalData.ImmovablePipes.Contains(entry.Key))
                .Where(entry => !sprinklerSystem.Contains(entry.Key))
                .Select(entry => entry.Key);

            HashSet<string> waterSystem = TraversePipeSystem(
                waterSystemSeeds,
                pipeAdjacency,
                uid => IsPipeRelated(uid) && !GlobalData.ImmovablePipes.Contains(uid) && !sprinklerSystem.Contains(uid));

            GlobalData.ExcludedPipeSystemUids = GlobalData.IncludeWaterPipes
                ? new HashSet<string>()
                : waterSystem;

            // A uid that appears in several sets counts once in Apply's return value.
            var excluded = new HashSet<string>(GlobalData.ExcludedDrainagePipeUids);
            excluded.UnionWith(GlobalData.ExcludedSprinklerSystemUids);
            excluded.UnionWith(GlobalData.ExcludedPipeSystemUids);
            return excluded;
        }

        /// <summary>
        /// Covers every element in ConnectedElements, pipes or not, because category filtering
        /// happens later in the traversal. Keys with an empty connection string still become
        /// isolated nodes.
        /// </summary>
        private static Dictionary<string, HashSet<string>> BuildPipeAdjacency()
        {
            var adjacency = new Dictionary<string, HashSet<string>>();
            foreach (var kvp in GlobalData.ConnectedElements)
            {
                AddNode(adjacency, kvp.Key);
                foreach (string connectedUid in SplitConnectedUids(kvp.Value))
                {
                    AddEdge(adjacency, kvp.Key, connectedUid);
                }
            }

            return adjacency;
        }

        /// <summary>
        /// Breadth-first search whose visited set is also its result. Seeds that fail canVisit are
        /// dropped, and a seed with no adjacency entry is kept but not expanded. Each neighbour is
        /// checked before it is enqueued, so the walk never passes through a rejected element.
        /// </summary>
        private static HashSet<string> TraversePipeSystem(
            IEnumerable<string> seedUids,
            Dictionary<string, HashSet<string>> adjacency,
            System.Func<string, bool> canVisit)
        {
            var visited = new HashSet<string>();
            var queue = new Queue<string>();
            foreach (string uid in seedUids.Where(canVisit))
            {
                if (visited.Add(uid))
                {
                    queue.Enqueue(uid);
                }
            }

            while (queue.Count > 0)
            {
                string uid = queue.Dequeue();
                if (!adjacency.TryGetValue(uid, out HashSet<string> neighbors))
                {
                    continue;
                }

                foreach (string neighbor in neighbors)
                {
                    if (!canVisit(neighbor))
                    {
                        continue;
                    }

                    if (visited.Add(neighbor))
                    {
                        queue.Enqueue(neighbor);
                    }
                }
            }

            return visited;
        }

        /// <summary>
        /// False for uids that have no entry in Categories.
        /// </summary>
        private static bool IsPipeRelated(string uid)
            => GlobalData.Categories.TryGetValue(uid, out string category) && IsPipeRelatedCategory(category);

        /// <summary>
        /// Case-insensitive match against four pipe categories plus Sprinklers; null or whitespace
        /// gives false.
        /// </summary>
        private static bool IsPipeRelatedCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
            {
                return false;
            }

            return category.Equals("Pipes", System.StringComparison.OrdinalIgnoreCase) ||
                   category.Equals("Pipe Fittings", System.StringComparison.OrdinalIgnoreCase) ||
                   category.Equals("Pipe Accessories", System.StringComparison.OrdinalIgnoreCase) ||
                   category.Equals("Flex Pipes", System.StringComparison.OrdinalIgnoreCase) ||
                   IsSprinklerCategory(category);
        }

        private static bool IsSprinklerCategory(string category)
            => string.Equals(category, "Sprinklers", System.StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Parses a semicolon-separated list: " a; ;b;" yields "a" and "b", and blank input yields
        /// nothing.
        /// </summary>
        private static IEnumerable<string> SplitConnectedUids(string connected)
        {
            if (string.IsNullOrWhiteSpace(connected))
            {
                return Enumerable.Empty<string>();
            }

            return connected.Split(new[] { ';' }, System.StringSplitOptions.RemoveEmptyEntries)
                .Select(uid => uid.Trim())
                .Where(uid => !string.IsNullOrWhiteSpace(uid));
        }

        private static void AddNode(Dictionary<string, HashSet<string>> adjacency, string uid)
        {
            if (!adjacency.ContainsKey(uid))
            {
                adjacency[uid] = new HashSet<string>();
            }
        }

        /// <summary>
        /// Links both directions and creates missing nodes, so a connection listed on only one side
        /// is traversable from either end.
        /// </summary>
        private static void AddEdge(Dictionary<string, HashSet<string>> adjacency, string uid1, string uid2)
        {
            AddNode(adjacency, uid1);
            AddNode(adjacency, uid2);
            adjacency[uid1].Add(uid2);
            adjacency[uid2].Add(uid1);
        }

        private static void RemoveExcludedConnections(HashSet<string> excluded)
        {
            // Snapshots the keys so values can be reassigned inside the loop. Only value strings
            // change: "A;B;C" with B excluded becomes "A;C", and this method removes no keys.
            foreach (string uid in GlobalData.ConnectedElements.Keys.ToList())
            {
                var connected = SplitConnectedUids(GlobalData.ConnectedElements[uid])
                    .Where(connectedUid => !excluded.Contains(connectedUid))
                    .ToList();
                GlobalData.ConnectedElements[uid] = string.Join(";", connected);
            }
        }

        /// <summary>
        /// A clash is dropped from each of the four lists when either of its elements is excluded.
        /// </summary>
        private static void RemoveExcludedClashes(HashSet<string> excluded)
        {
            GlobalData.globalClashes = GlobalData.globalClashes
                .Where(pair => !excluded.Contains(pair.Item1) && !excluded.Contains(pair.Item2))
                .ToList();
            GlobalData.CymevioRawClashes = GlobalData.CymevioRawClashes
                .Where(pair => !excluded.Contains(pair.Item1) && !excluded.Contains(pair.Item2))
                .ToList();
            GlobalData.clashFile = GlobalData.clashFile
                .Where(row => !excluded.Contains(row.Item1) && !excluded.Contains(row.Item2))
                .ToList();
            GlobalData.CymevioClashDetails = GlobalData.CymevioClashDetails
                .Where(clash => !excluded.Contains(clash.Element1Uid) && !excluded.Contains(clash.Element2Uid))
                .ToList();
        }

        private static void RemoveExcludedGroups(HashSet<string> excluded)
        {
            // Groups left empty after filtering are discarded: [[a,b],[c]] with c excluded becomes
            // [[a,b]].
            GlobalData.GroupedElementGroups = GlobalData.GroupedElementGroups
                .Select(group => group.Where(uid => !excluded.Contains(uid)).ToList())
                .Where(group => group.Count > 0)
                .ToList();
        }
    }
}
