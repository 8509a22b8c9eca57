/*
 * Holds the working state and small helper objects behind StorageService's fragment placement,
 * cleanup and restore steps. Placement keeps per-run tallies in PlacementState, including free
 * space per node, per-node run load, per-source and per-group loads, and the plan per node.
 * PickNode filters a tier to nodes with room and ranks them with a NodeRanker; Assign then records
 * the choice, so later picks in the same run see the updated counts. The other classes carry
 * fragment, scope or cancellation context into the cleanup and restore predicates and tasks.
 * PlacementState's maps must hold every node key and fragment name before use, because they are
 * read through indexers that throw KeyNotFoundException on missing keys.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace GARDAFEN
{
    public sealed partial class StorageService : IDisposable
    {
        /// <summary>
        /// Has an empty constructor, so every field stays null until the caller fills it in. Assign
        /// changes spaceLeft, the load maps and plans, and the later calls to PickNode read them.
        /// </summary>
        private sealed class PlacementState
        {
            public double median;

            public HashSet<string> aboveKeys;

            public Dictionary<string, long> spaceLeft;

            public Dictionary<string, StorageService.RsInfo> rsOf;

            public Dictionary<string, Dictionary<string, int>> loads;

            public Dictionary<string, int> runLoad;

            public Dictionary<string, (Database.TopoNode, List<StorageService.LocalFragment>)> plans;

            public Dictionary<string, HashSet<string>> placedOn;

            public HashSet<string> placedAnywhere;

            public Func<StorageService.LocalFragment, bool> plainFilter;

            public Func<StorageService.LocalFragment, bool> unplacedCodedFilter;

            public PlacementState()
            {
            }

            /// <summary>
            /// A node is mid-tier when Rs1 is at least half the median and its key is not in
            /// aboveKeys. For example, with a median of 10, an Rs1 of 5 qualifies and an Rs1 of 4.9
            /// does not.
            /// </summary>
            internal bool IsMidTier(Database.TopoNode n)
            {
                if (n.Rs1 >= this.median / 2.0)
                {
                    return !this.aboveKeys.Contains(n.Key!);
                }

                return false;
            }

            internal bool HasRoomFor(Database.TopoNode n, StorageService.LocalFragment f)
            {
                // The comparison is strict, so a node with exactly f.Size bytes left is rejected.
                // With 100 bytes left, a 100-byte fragment does not fit and a 99-byte one does.
                return this.spaceLeft[n.Key!] > f.Size;
            }

            internal bool HasCodingProfile(StorageService.LocalFragment f)
            {
                // A missing name throws, a null entry means no profile, and only a positive
                // ProfileId counts as coded.
                StorageService.RsInfo a = this.rsOf[f.Name];
                return a != null && a.ProfileId > 0;
            }

            /// <summary>
            /// Creates and stores an empty map on first use, so increments made through the
            /// returned map persist. The key must be non-null, because Dictionary rejects null
            /// keys.
            /// </summary>
            internal Dictionary<string, int> LoadsFor(string? key)
            {
                loads.TryGetValue(key!, out var value);
                return value ?? (this.loads[key!] = new Dictionary<string, int>());
            }

            internal int DataShardCount(IGrouping<string, StorageService.LocalFragment> g)
            {
                // Reads N from the group's first fragment only. First throws on an empty group.
                return this.rsOf[g.First().Name].N;
            }

            /// <summary>
            /// Deducts the fragment size from the node's free space and bumps its run load, source
            /// load and, if given, group load. It then appends the fragment to the node's plan,
            /// creating the (node, list) entry the first time.
            /// </summary>
            internal void Assign(Database.TopoNode node, StorageService.LocalFragment f,
                Dictionary<string, int>? group)
            {
                this.spaceLeft[node.Key!] -= f.Size;
                StorageService.IncrementLoad(this.runLoad, node.Key!);
                StorageService.IncrementLoad(this.LoadsFor(f.SourceName), node.Key!);
                if (group != null)
                {
                    StorageService.IncrementLoad(group, node.Key!);
                }

                if (!this.plans.TryGetValue(node.Key!, out var value))
                {
                    value = (this.plans[node.Key!] = (node, new List<StorageService.LocalFragment>()));
                }

                value.Item2.Add(f);
            }

            /// <summary>
            /// Returns null when no node has room. Keys are compared in order: group load, then
            /// source load, then run load. If A has group 1 and source 0, and B has group 0 and
            /// source 3, B wins. Ties keep tier order because OrderBy is stable.
            /// </summary>
            internal Database.TopoNode? PickNode(IEnumerable<Database.TopoNode> tier, StorageService.LocalFragment f,
                Dictionary<string, int>? group)
            {
                StorageService.NodeRanker ranker = new StorageService.NodeRanker();
                ranker.state = this;
                ranker.f = f;
                ranker.group = group;
                ranker.source = this.LoadsFor(ranker.f.SourceName);
                return tier
                    .Where(ranker.Fits)
                    .OrderBy(ranker.GroupLoad)
                    .ThenBy(ranker.SourceLoad)
                    .ThenBy(this.RunLoadOf)
                    .FirstOrDefault();
            }

            /// <summary>
            /// Nodes with nothing assigned yet count as zero.
            /// </summary>
            internal int RunLoadOf(Database.TopoNode n)
            {
                return this.runLoad.GetValueOrDefault(n.Key!, 0);
            }

            internal bool IsPlain(StorageService.LocalFragment f)
            {
                return !this.HasCodingProfile(f);
            }

            /// <summary>
            /// True for coded fragments whose name is not yet in placedAnywhere.
            /// </summary>
            internal bool IsUnplacedCoded(StorageService.LocalFragment f)
            {
                return this.HasCodingProfile(f) && !this.placedAnywhere.Contains(f.Name);
            }
        }

        /// <summary>
        /// Captures the fragment, the optional group map and the source's load map for PickNode's
        /// delegates.
        /// </summary>
        private sealed class NodeRanker
        {
            public StorageService.LocalFragment f;

            public Dictionary<string, int>? group;

            public Dictionary<string, int> source;

            public StorageService.PlacementState state;

            public NodeRanker()
            {
            }

            internal bool Fits(Database.TopoNode n)
            {
                return this.state.HasRoomFor(n, this.f);
            }

            internal int GroupLoad(Database.TopoNode n)
            {
                Dictionary<string, int>? a = this.group;
                // Without a group, every node scores 0, so ordering falls through to source load.
                if (a == null)
                {
                    return 0;
                }

                return a.GetValueOrDefault(n.Key!, 0);
            }

            internal int SourceLoad(Database.TopoNode n)
            {
                return this.source.GetValueOrDefault(n.Key!, 0);
            }
        }

        private sealed class NodeFilter
        {
            public StorageService.LocalFragment f;

            public StorageService.PlacementState state;

            public Func<Database.TopoNode, bool> filter;

            public NodeFilter()
            {
            }

            /// <summary>
            /// A node qualifies only if placedOn does not already list this fragment name for it
            /// and it has room. A node missing from placedOn counts as holding nothing.
            /// </summary>
            internal bool IsFreeFor(Database.TopoNode n)
            {
                if (this.state.placedOn.GetValueOrDefault(n.Key!)?.Contains(this.f.Name) != true)
                {
                    return this.state.HasRoomFor(n, this.f);
                }

                return false;
            }
        }

        private sealed class CleanupScope
        {
            public Dictionary<string, HashSet<string>> cachedVersions;

            public CancellationToken ct;

            public StorageService service;

            public CleanupScope()
            {
            }

            /// <summary>
            /// True only when the source appears in cachedVersions, this version is not in its set,
            /// the name passes IsSafeFileName, and the file exists under OutcomingDir. An unknown
            /// source is never treated as outdated.
            /// </summary>
            internal bool IsOutdatedVersion(string source, string version)
            {
                if (this.cachedVersions.TryGetValue(source, out var value) && !value.Contains(version) &&
                    StorageService.IsSafeFileName(source))
                {
                    return File.Exists(Path.Combine(this.service.OutcomingDir, source));
                }

                return false;
            }

            /// <summary>
            /// Keeps a fragment only if its name parses, its owner is the current user, its source
            /// is not pending deletion, and its version is not outdated. An unparsable name returns
            /// false.
            /// </summary>
            internal bool IsOwnCurrentFragment(string n)
            {
                (string userId, string source, int fragment, string version)? tuple =
                    StorageService.ParseFragmentName(n);
                if (tuple.HasValue)
                {
                    var valueOrDefault = tuple.GetValueOrDefault();
                    if (valueOrDefault.userId == this.service.UserId &&
                        !this.service._pendingDelete.ContainsKey(valueOrDefault.source))
                    {
                        return !this.IsOutdatedVersion(valueOrDefault.source, valueOrDefault.version);
                    }
                }

                return false;
            }
        }

        private sealed class SourceMatch
        {
            public string name;

            public StorageService.CleanupScope scope;

            public SourceMatch()
            {
            }

            internal bool BelongsToSource(StorageService.LocalFragment f)
            {
                // Matches source names ordinally, ignoring case.
                return string.Equals(f.SourceName, this.name, StringComparison.OrdinalIgnoreCase);
            }
        }

        private sealed class RestoreTask
        {
            public List<LocalFragment> frags;

            public StorageService.SourceMatch match;

            public RestoreTask()
            {
            }

            internal string Restore()
            {
                // Passes the shared cancellation token from the cleanup scope to RestoreSource.
                return this.match.scope.service.RestoreSource(this.match.name, this.frags, this.match.scope.ct);
            }
        }

        private sealed class RestoreScope
        {
            public StorageService service;

            public Dictionary<int, (string, int)>[] shards;

            public string name;

            public RestoreScope()
            {
            }

            internal bool IsSignedByCurrentKey(
                IGrouping<(int, int, int, long, long, int, string, string), (LocalFragment, FragmentMeta)> g)
            {
                // Checks the signature on the group's first metadata entry only.
                return this.service.SignedByCurrentKey(g.First().Item2);
            }

            internal bool IsShort(StorageService.RsGroup g)
            {
                Dictionary<int, (string, int)> dictionary = this.shards[g.Index];
                // Short when fewer distinct shard entries were collected than K. With K of 4 and 3
                // entries, the group is short.
                return dictionary.Count < g.K;
            }

            internal string Fail(string reason)
            {
                // Logs the reason together with the source name and returns the same string, so
                // callers can return it directly.
                this.service._log("ОШИБКА (восстановление " + this.name + "): " + reason);
                return reason;
            }
        }
    }
}
