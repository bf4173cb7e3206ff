/*
 * Replaces the game's building-site search with a native-memory version and keeps the game's
 * search as the fallback. Refresh writes the patch into the game's function when the option turns
 * on, and Unpatch writes the saved Original bytes back when it turns off. Search receives the
 * game's arguments and a result buffer, and a Context reads the island layers and building type
 * straight from memory at fixed offsets. Context.Run walks the same spiral of tiles as the game
 * and draws the shared random state once per candidate. TotalCost prices each rotation of each
 * candidate, and the best site is written into the 80-byte result. The static counters and the
 * verify comparison report how often and where the two searches differ.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace MelsaNex.Optimization
{
    // The AI's site search in place of the game's method. Every rejection falls back into the
    // game's own search; verify mode runs both searches and keeps the game's result.
    internal static partial class AiSearch
    {
        /// <summary>
        /// Byte offsets into the game's native objects, used for raw pointer reads in Context and
        /// Search.
        /// </summary>
        const int BuildDataIsland = 0xa0;
        const int IslandGrid = 0x98;
        const int GridSize = 0xf0;
        const int GridRandom = 0xfc;
        const int GridBuildings = 0x108;
        const int GridRemains = 0x118;
        const int GridNature = 0x128;
        const int GridGround = 0x138;

        const int TypeLocal = 0x18;
        const int TypeLocalWater = 0x20;
        const int TypeCost = 0x58;
        const int TypeBulk = 0x7c;
        const int TypeHealth = 0x80;
        const int DataToolCost = 0xb8;

        // A native array's length, then its items.
        const int ArrayLength = 0x18;
        const int ArrayItems = 0x20;

        // Nature of a tile: 4: flowers, no cost.
        const int NatureFlower = 4;

        /// <summary>
        /// _function is the address whose bytes Write replaces, and _patched records whether the
        /// replacement is in place, so Refresh acts only on a change.
        /// </summary>
        static nint _function;
        static bool _patched;

        /// <summary>
        /// Counters for the log: every Search call, every hand-back to the game's search, and every
        /// difference found in verify mode.
        /// </summary>
        internal static bool Verify;
        internal static int Searches;
        internal static int Fallbacks;
        internal static int Mismatches;

        [DllImport("kernel32.dll", EntryPoint = "VirtualProtect")]
        static extern bool VirtualProtect(nint address, nuint size, uint protect, out uint old);

        [DllImport("kernel32.dll", EntryPoint = "FlushInstructionCache")]
        static extern bool FlushInstructionCache(nint process, nint address, nuint size);

        [DllImport("kernel32.dll", EntryPoint = "GetCurrentProcess")]
        static extern nint GetCurrentProcess();

        internal static void Refresh()
        {
            bool on = Plugin.On && Options.AiFastSearch.Value;
            Verify = Options.AiFastSearchVerify.Value;
            try
            {
                // Patch or Unpatch runs only when the state changes, so repeated Refresh calls do
                // nothing.
                if (on && !_patched)
                {
                    Patch();
                    Plugin.L.LogInfo("[ai] fast building search on"
                                     + (Verify ? " (verify mode: both searches run, the game's result is used)" : ""));
                }
                else if (!on && _patched)
                {
                    Unpatch();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged rather than thrown; Unpatch leaves _patched set when Write
                // throws.
                Plugin.L.LogError("[ai] fast search: " + ex.Message);
            }
        }

        static void Unpatch()
        {
            Write(Original);
            _patched = false;
            Plugin.L.LogInfo("[ai] fast building search off");
        }

        static void Write(byte[] code)
        {
            // Makes the bytes writable, copies the code, restores the old protection, and then
            // flushes the instruction cache so the processor does not run stale bytes.
            if (!VirtualProtect(_function, (nuint)code.Length, 0x40, out uint old))
                throw new InvalidOperationException("VirtualProtect failed");

            Marshal.Copy(code, 0, _function, code.Length);
            VirtualProtect(_function, (nuint)code.Length, old, out _);
            FlushInstructionCache(GetCurrentProcess(), _function, (nuint)code.Length);
        }

        /// <summary>
        /// Called from native code with the game's arguments, where ret is the caller's result
        /// buffer; every path returns ret or the value from CallOriginal.
        /// </summary>
        [UnmanagedCallersOnly]
        static unsafe nint Search(nint ret, nint self, nint data, nint type, nint wonder, nint method)
        {
            try
            {
                // Counts every call, including the ones that fall back.
                Searches++;
                var context = new Context();
                // When Init rejects the island or the type, the game's own search answers the
                // call.
                if (!context.Init(self, data, type, wonder))
                {
                    Fallbacks++;
                    return CallOriginal(ret, self, data, type, wonder, method);
                }

                // In normal mode the result goes straight into the caller's 80-byte buffer.
                if (!Verify)
                {
                    context.Run((byte*)ret);
                    return ret;
                }

                // In verify mode the random state is saved, the fast search writes into a stack
                // buffer, and the state it leaves behind is noted.
                var random = (uint*)((nint)context.Grid + GridRandom);
                uint start = *random;
                var fast = stackalloc byte[80];
                context.Run(fast);
                uint after = *random;

                *random = start;
                // Restoring the seed first gives the game's search the same draws; its result and
                // its random state are the ones that remain.
                CallOriginal(ret, self, data, type, wonder, method);

                // The searches match only if both leave the same random state and all 80 bytes
                // agree.
                bool same = after == *random;
                for (int i = 0; i < 80 && same; i++)
                    if (fast[i] != ((byte*)ret)[i])
                        same = false;

                if (!same)
                {
                    Mismatches++;
                    Plugin.L.LogWarning(
                        $"[ai-verify] DIFFERENT for {context.TypeName} (square {context.Side}): fast {Describe(fast)} rng {after:X8}, game {Describe((byte*)ret)} rng {*random:X8}");
                }

                return ret;
            }
            catch (Exception ex)
            {
                // a wrong site while building is worse than a slow tick: always back into the game.
                Fallbacks++;
                Plugin.L.LogWarning($"[ai] fast search failed, the game's search is used: {ex.Message}");
                return CallOriginal(ret, self, data, type, wonder, method);
            }
        }

        static unsafe string Describe(byte* r)
        {
            // Reads the fields that Run writes: the flag at 0, the position at 0x10 and 0x14, the
            // rotation at 0x18, and the first five cost entries from 0x30.
            return *r == 0
                ? "none"
                : $"({*(int*)(r + 0x10)},{*(int*)(r + 0x14)}) rot {*(int*)(r + 0x18)} cost {*(int*)(r + 0x30)}/{*(int*)(r + 0x34)}/{*(int*)(r + 0x38)}/{*(int*)(r + 0x3c)}/{*(int*)(r + 0x40)}";
        }

        /// <summary>
        /// The twelve bytes that Unpatch writes back to _function.
        /// </summary>
        static readonly byte[] Original = new byte[12];

        unsafe struct Layer
        {
            public byte* Items;
            public int Width;
            public int Height;
            public int Stride;

            [MethodImpl(MethodImplOptions.AggressiveInlining)]
            public byte* At(int x, int y)
            {
                // Row-major layout; for example, Width 99, Stride 8 and tile (3,2) give offset
                // (2*99+3)*8 = 1608. An off-grid tile or a missing layer gives null, which the
                // readers below turn into empty values.
                if (Items != null && x >= 0 && y >= 0 && x < Width && y < Height)
                    return Items + (y * Width + x) * Stride;
                return null;
            }
        }

        sealed unsafe partial class Context
        {
            public byte* Grid;
            public int Side;

            Layer _ground;
            Layer _buildings;
            Layer _remains;
            Layer _nature;
            /// <summary>
            /// _local and _water hold x,y offset pairs for the footprint and for its water tiles,
            /// and _walls is the width of the ring around the footprint.
            /// </summary>
            nint _type;
            nint _proxType;
            int[] _local;
            int[] _water;
            bool _anchorInWater;
            bool _hasProx;
            bool _isWonder;
            int _proxKind;
            int _proxNature;
            int _walls;
            int _minDist;
            int _health;
            int _bulk;
            int _sizeX;
            int _sizeY;
            HashSet<long> _reserved;
            Dictionary<int, nint> _buildingTypes;

            /// <summary>
            /// Logs each distinct reason only once through Said, then returns false so the caller
            /// can use it as a rejection result.
            /// </summary>
            bool No(string why)
            {
                if (Said.Add(why)) Plugin.L.LogInfo("[ai] game's search used: " + why);
                return false;
            }

            static int[] Positions(nint array)
            {
                // A null array gives no positions.
                if (array == 0) return Array.Empty<int>();

                // Each item is an x,y pair of ints, so a length of 3 copies 6 ints.
                int length = *(int*)((byte*)array + ArrayLength);
                int[] result = new int[length * 2];
                fixed (int* d = result)
                {
                    var source = (int*)((byte*)array + ArrayItems);
                    for (int i = 0; i < length * 2; i++) d[i] = source[i];
                }

                return result;
            }

            /// <summary>
            /// y is cast to uint so a negative y does not fill the x half; (int)(key &gt;&gt; 32)
            /// and (int)key recover both values. For example, (1,-1) gives 0x00000001FFFFFFFF.
            /// </summary>
            static long Key(int x, int y) => ((long)x << 32) | (uint)y;

            int Ground(int x, int y)
            {
                byte* place = _ground.At(x, y);
                // Off-grid tiles read as ground 0.
                return place != null ? *(int*)place : 0;
            }

            bool HasBuilding(int x, int y)
            {
                byte* place = _buildings.At(x, y);
                return place != null && *place != 0;
            }

            int BuildingId(int x, int y)
            {
                byte* place = _buildings.At(x, y);
                // The first byte marks an occupant, and the id is the int four bytes further on;
                // the result is -1 when the tile is empty or off-grid.
                return place == null || *place == 0 ? -1 : *(int*)(place + 4);
            }

            bool HasRemains(int x, int y)
            {
                byte* place = _remains.At(x, y);
                return place != null && *place != 0;
            }

            int Nature(int x, int y)
            {
                byte* place = _nature.At(x, y);
                return place == null || *place == 0 ? -1 : *(int*)(place + 4);
            }

            public void Run(byte* ret)
            {
                var random = (uint*)(Grid + GridRandom);
                // The spiral starts this far in from the corner, which is half the larger
                // footprint side; a 5x3 footprint starts at (2,2).
                int border = (Math.Max(_sizeX, _sizeY) - 1) / 2;
                int startX = border, startY = border;
                bool found = false;
                int best = 0, bestX = 0, bestY = 0, bestRotation = 0;

                // Direction 0 steps +x, 1 steps +y, 2 steps -x and 3 steps -y; the walk turns
                // after every edge of size steps.
                int x = startX, y = startY, size = 1, vertices = 0, edge = 0, direction = 0;
                bool first = true;
                while (true)
                {
                    if (first) first = false;
                    else
                    {
                        // The walk ends once the side length has reached the grid side.
                        if (size >= Side) break;
                        x += direction switch { 0 => 1, 2 => -1, _ => 0 };
                        y += direction switch { 1 => 1, 3 => -1, _ => 0 };
                        if (++edge >= size)
                        {
                            edge = 0;
                            direction = (direction + 1) & 3;
                            // After two turns the side grows by one, so edge lengths run
                            // 1,1,2,2,3,3 and so on. At Side-1 a third turn adds one more edge
                            // before size reaches Side and the walk stops.
                            if (++vertices >= (size == Side - 1 ? 3 : 2))
                            {
                                size++;
                                vertices = 0;
                            }
                        }
                    }

                    int ground = Ground(x, y);
                    // When the anchor stands in water the anchor tile needs ground 0, and
                    // otherwise 2 or 6; any other tile draws nothing.
                    if (_anchorInWater ? ground == 0 : ground is 2 or 6)
                    {
                        // one draw per candidate tile, like the game.
                        uint rng = *random;
                        // Uses the top two bits of the state as the starting rotation 0 to 3, so
                        // 0x80000000 gives 2. The shifts by 13, 17 and 5 then advance the xorshift
                        // state in place.
                        int rotation = (int)(((ulong)rng * 4UL) >> 32);
                        *random = (rng << 13) ^ rng;
                        *random = (*random >> 17) ^ *random;
                        *random = (*random << 5) ^ *random;

                        // All four rotations are tried, starting from the drawn one and wrapping
                        // with & 3.
                        for (int turn = 0; turn < 4; turn++)
                        {
                            // The Manhattan distance of (x,y) from (_sizeX/2, _sizeY/2) must reach
                            // _minDist before the site is priced.
                            if (Math.Abs(x - _sizeX / 2) + Math.Abs(y - _sizeY / 2) >= _minDist
                                && TotalCost(x, y, rotation))
                            {
                                int count = _hasProx ? Proximity() : 0;
                                // A higher proximity count wins, and on a tie the lower summed
                                // cost wins; a full tie keeps the earlier site in spiral order.
                                if (!found || count > best
                                           || (count == best && Total(_cost) < Total(_bestCost)))
                                {
                                    found = true;
                                    best = count;
                                    bestX = x;
                                    bestY = y;
                                    bestRotation = rotation;
                                    Array.Copy(_cost, _bestCost, 8);
                                }

                                // Skips only the remaining rotations of this tile; the spiral goes
                                // on.
                                if (!_hasProx && Same(_cost, _typeCost))
                                    break; // cheapest possible solution: nothing better follows
                            }

                            rotation = (rotation + 1) & 3;
                        }
                    }
                }

                // The buffer is zeroed first, so no result means a zero flag and zero fields.
                for (int i = 0; i < 80; i++) ret[i] = 0;
                // When proximity is required, a best count of 0 also means no site.
                if (!found || (_hasProx && best == 0)) return; // nothing found: answered like the game

                // Writes the flag, the type pointer, the position, the rotation and the health,
                // then the eight best cost entries from 0x30.
                ret[0] = 1;
                *(nint*)(ret + 8) = _type;
                *(int*)(ret + 0x10) = bestX;
                *(int*)(ret + 0x14) = bestY;
                *(int*)(ret + 0x18) = bestRotation;
                *(int*)(ret + 0x1c) = 0;
                *(nint*)(ret + 0x20) = 0;
                *(int*)(ret + 0x28) = _health;
                *(int*)(ret + 0x2c) = 0;
                for (int i = 0; i < 8; i++) *(int*)(ret + 0x30 + 4 * i) = _bestCost[i];
            }

            static int Total(int[] c)
            {
                int result = 0;
                for (int i = 0; i < 8; i++) result += c[i];
                return result;
            }

            static bool Same(int[] a, int[] b)
            {
                for (int i = 0; i < 8; i++) if (a[i] != b[i]) return false;
                return true;
            }

            bool TotalCost(int px, int py, int rotation)
            {
                // Builds the footprint by turning each local offset with the quarter-turn tables
                // and moving it to the site; rotation 1 maps (2,0) to (px, py+2). The set drops
                // duplicates so each tile is priced once, and the list keeps the order in which
                // tiles were first seen.
                _foot.Clear(); _footSet.Clear();
                int cos = Cos[rotation], sin = Sin[rotation];
                for (int i = 0; i < _local.Length; i += 2)
                {
                    int lx = _local[i], ly = _local[i + 1];
                    long key = Key(px + lx * cos - ly * sin, py + lx * sin + ly * cos);
                    if (_footSet.Add(key)) _foot.Add(key);
                }

                for (int k = 0; k < 8; k++) _cost[k] = 0;
                foreach (long key in _foot)
                {
                    int x = (int)(key >> 32);
                    int y = (int)key;

                    // Any occupied tile rejects the site.
                    if (HasBuilding(x, y)) return false;

                    int ground = Ground(x, y);
                    bool inWater = false;
                    // A tile is a water tile when one of the rotated _water offsets lands on it; a
                    // water tile needs ground 0, and every other tile needs 2 or 6.
                    for (int i = 0; i < _water.Length && !inWater; i += 2)
                    {
                        int wx = _water[i], wy = _water[i + 1];
                        inWater = px + wx * cos - wy * sin == x && py + wx * sin + wy * cos == y;
                    }

                    if (inWater ? ground != 0 : ground != 2 && ground != 6) return false;

                    // Reserved tiles reject the site unless the type is a wonder.
                    if (!_isWonder && _reserved != null && _reserved.Contains(key)) return false;

                    int nature = Nature(x, y);
                    bool cleared = false;
                    // Nature id 4 costs nothing, ids 0 to 3 must be cleared and add the tool cost,
                    // and higher ids reject the site.
                    if (nature >= 0 && nature != NatureFlower)
                    {
                        if (nature > 3) return false;
                        cleared = true;
                    }

                    // A tile with both remains and nature still pays the tool cost only once.
                    if (HasRemains(x, y) | cleared)
                        for (int i = 0; i < 8; i++) _cost[i] += _tool[i];
                }

                // Every tile within _walls steps of the footprint, as a square, joins the ring
                // once. Occupied tiles and ground 4 or 1 are skipped, and any ground other than 2
                // or 6 rejects the site.
                if (_walls > 0)
                {
                    _ring.Clear(); _ringSet.Clear();
                    foreach (long key in _foot)
                    {
                        int x = (int)(key >> 32), y = (int)key;

                        for (int j = -_walls; j <= _walls; j++)
                            for (int k = -_walls; k <= _walls; k++)
                            {
                                int nx = x + k, ny = y + j;
                                long around = Key(nx, ny);

                                if (_ringSet.Contains(around) || _footSet.Contains(around)) continue;
                                if (HasBuilding(nx, ny)) continue;

                                int id = Ground(nx, ny);
                                if (id == 4 || id == 1) continue;
                                if (id != 2 && id != 6) return false;

                                int nature = Nature(nx, ny);
                                // && binds tighter than ||, so either non-flower nature or remains
                                // adds the tool cost; here nature ids above 3 are charged, not
                                // rejected.
                                if (nature >= 0 && nature != NatureFlower || HasRemains(nx, ny))
                                    for (int i = 0; i < 8; i++) _cost[i] += _tool[i];

                                _ringSet.Add(around);
                                _ring.Add(around);
                            }
                    }
                }

                for (int i = 0; i < 8; i++) _cost[i] += _typeCost[i];

                int ring = _walls > 0 ? _ring.Count : 0;
                // Wall segments are the ring count divided by _bulk and rounded up: 10 tiles with
                // _bulk 4 give (10-1)/4+1 = 3.
                int segments = ring < 1 ? 0 : (ring - 1) / _bulk + 1;
                for (int i = 0; i < 8; i++) _cost[i] += _wallCost[i] * segments;

                return true;
            }

            /// <summary>
            /// Shown in the verify-mode difference message.
            /// </summary>
            public string TypeName = "?";
            int[] _typeCost = new int[8];
            int[] _tool = new int[8];
            int[] _wallCost = new int[8];

            /// <summary>
            /// Scratch collections that every TotalCost call clears and reuses within one Context;
            /// Search makes a new Context for each call.
            /// </summary>
            readonly List<long> _foot = new();
            readonly List<long> _ring = new();
            readonly HashSet<long> _footSet = new();
            readonly HashSet<long> _ringSet = new();
            readonly HashSet<long> _proxSet = new();
            /// <summary>
            /// _cost holds the candidate being priced, and _bestCost takes a copy whenever a
            /// candidate wins.
            /// </summary>
            readonly int[] _cost = new int[8];
            readonly int[] _bestCost = new int[8];

            /// <summary>
            /// Shared by every Context, so each rejection reason is logged once per process.
            /// </summary>
            static readonly HashSet<string> Said = new();
            /// <summary>
            /// Cosine and sine for quarter turns 0 to 3; index 1 is a turn of 90 degrees.
            /// </summary>
            static readonly int[] Cos = { 1, 0, -1, 0 };
            static readonly int[] Sin = { 0, 1, 0, -1 };
        }
    }
}
