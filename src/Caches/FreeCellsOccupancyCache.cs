using System;
using System.Collections.Generic;
using System.Linq;
using Plugin.App.Comparers;
using Plugin.App.Models.Placement;

namespace Plugin.App.Caches
{
    /// <summary>
    /// Thread-safe store of occupied pickup cells: base order id → cells the order holds, plus
    /// single cells marked occupied by hand. Every change gets a version, so that a full reload
    /// built from data read before a change does not undo that change.
    /// </summary>
    public sealed class FreeCellsOccupancyCache
    {
        private static readonly PlacementCellEqualityComparer Comparer = new PlacementCellEqualityComparer();

        private readonly object _sync = new object();
        // A released order stays as an entry with no cells until the next reload (its version
        // protects the release against an older reload).
        private readonly Dictionary<Guid, Entry> _orders = new Dictionary<Guid, Entry>();
        private readonly Dictionary<PlacementCell, long> _markedCells = new Dictionary<PlacementCell, long>(Comparer);
        private long _version;
        private bool _isLoaded;

        /// <summary>
        /// True after a full reload, until the next <see cref="Clear"/>.
        /// </summary>
        public bool IsLoaded
        {
            get { lock (_sync) return _isLoaded; }
        }

        /// <summary>
        /// The version of the last change; pass it to <see cref="Load"/> when a reload starts.
        /// </summary>
        public long Version
        {
            get { lock (_sync) return _version; }
        }

        /// <summary>
        /// Replaces the cells one order holds; null or an empty list releases them.
        /// </summary>
        public void SetOrderCells(Guid baseOrderId, string description, IEnumerable<PlacementCell> cells)
        {
            var distinct = Distinct(cells);
            lock (_sync)
            {
                _orders[baseOrderId] = new Entry(description, distinct, ++_version);
            }
        }

        /// <summary>
        /// Marks one cell occupied without an order.
        /// </summary>
        public void MarkCellOccupied(PlacementCell cell)
        {
            if (cell == null)
                return;

            lock (_sync)
            {
                _markedCells[Copy(cell)] = ++_version;
            }
        }

        /// <summary>
        /// Frees one cell: drops the hand mark and removes the cell from every order holding it.
        /// </summary>
        public void MarkCellFree(PlacementCell cell)
        {
            if (cell == null)
                return;

            lock (_sync)
            {
                var version = ++_version;
                _markedCells.Remove(cell);
                foreach (var id in _orders.Keys.ToList())
                {
                    var entry = _orders[id];
                    if (entry.Cells.Contains(cell, Comparer))
                    {
                        _orders[id] = new Entry(entry.Description, entry.Cells.Where(c => !Comparer.Equals(c, cell)).ToList(), version);
                    }
                }
            }
        }

        /// <summary>
        /// Forgets everything; <see cref="IsLoaded"/> becomes false.
        /// </summary>
        public void Clear()
        {
            lock (_sync)
            {
                _orders.Clear();
                _markedCells.Clear();
                _isLoaded = false;
                _version++;
            }
        }

        /// <summary>
        /// Replaces the contents with a full reload. Changes made after <paramref name="startVersion"/>
        /// (while the reload was reading) are kept.
        /// </summary>
        public void Load(IReadOnlyDictionary<Guid, KeyValuePair<string, List<PlacementCell>>> snapshot, long startVersion)
        {
            lock (_sync)
            {
                var newer = _orders.Where(p => p.Value.Version > startVersion).ToList();
                _orders.Clear();
                foreach (var pair in snapshot)
                {
                    _orders[pair.Key] = new Entry(pair.Value.Key, Distinct(pair.Value.Value), startVersion);
                }

                foreach (var pair in newer)
                {
                    _orders[pair.Key] = pair.Value;
                }

                foreach (var cell in _markedCells.Where(p => p.Value <= startVersion).Select(p => p.Key).ToList())
                {
                    _markedCells.Remove(cell);
                }

                _isLoaded = true;
            }
        }

        /// <summary>
        /// All occupied cells, each once.
        /// </summary>
        public List<PlacementCell> GetOccupiedCells()
        {
            lock (_sync)
            {
                return Distinct(_orders.Values.SelectMany(e => e.Cells).Concat(_markedCells.Keys));
            }
        }

        /// <summary>
        /// Occupied cell → descriptions of what holds it (orders, or a hand mark).
        /// </summary>
        public Dictionary<PlacementCell, List<string>> GetOccupiedCellsDebugInfo()
        {
            lock (_sync)
            {
                var result = new Dictionary<PlacementCell, List<string>>(Comparer);
                foreach (var entry in _orders.Values)
                {
                    foreach (var cell in entry.Cells)
                    {
                        Add(result, cell, entry.Description);
                    }
                }

                foreach (var cell in _markedCells.Keys)
                {
                    Add(result, cell, "Отмечена занятой вручную");
                }

                return result;
            }
        }

        private static void Add(Dictionary<PlacementCell, List<string>> result, PlacementCell cell, string description)
        {
            if (!result.TryGetValue(cell, out var list))
            {
                list = new List<string>();
                result[Copy(cell)] = list;
            }

            list.Add(description);
        }

        private static List<PlacementCell> Distinct(IEnumerable<PlacementCell> cells)
        {
            return (cells ?? Enumerable.Empty<PlacementCell>())
                .Where(c => c != null)
                .Distinct(Comparer)
                .Select(Copy)
                .ToList();
        }

        // Copies keep callers' instances out of the store, so a caller editing its cell changes
        // nothing here.
        private static PlacementCell Copy(PlacementCell cell)
        {
            return new PlacementCell { CabinetNum = cell.CabinetNum, Num = cell.Num };
        }

        private sealed class Entry
        {
            public Entry(string description, List<PlacementCell> cells, long version)
            {
                Description = description;
                Cells = cells;
                Version = version;
            }

            public string Description { get; }
            public List<PlacementCell> Cells { get; }
            public long Version { get; }
        }
    }
}
