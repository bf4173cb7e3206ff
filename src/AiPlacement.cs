/*
 * Narrows the spiral that the AI walks when it looks for a building site, on islands wider than 49
 * tiles. At the start of each turn, TurnPrefix measures how far the land buildings reach from the
 * middle and how far the middle is from water. It turns both distances into square sizes with a
 * margin. During the turn, SomewherePrefix picks the coast or town size for each building, and
 * EnumeratePrefix shrinks each spiral to that size. The postfixes then restore or clear the size,
 * and a limit of 0 leaves the spiral as the game asked.
 */
using System;
using System.Collections.Generic;
using MelsaNex.ModCore.Tools;
using DiceKingdoms.Game;
using Unity.Mathematics;
using static MelsaNex.ModCore.ModCore;

namespace MelsaNex.Optimization
{
    // Ring around what is built, for the AI's site search.
    // Only for islands larger than the normal 49x49; all others are untouched.
    internal static class AiPlacement
    {
        const int Margin = 8;
        const int NormalSide = 49;

        /// <summary>
        /// Hooks on the turn, the per-building search and the spiral; Refresh turns all three on or
        /// off together.
        /// </summary>
        static PatchSwitch _turn;
        static PatchSwitch _somewhere;

        /// <summary>
        /// Square sides in tiles for land buildings and for buildings that need water, plus the one
        /// in force; 0 means no cap, and TurnPostfix clears them after each turn.
        /// </summary>
        static int _town;
        static int _coast;
        static int _limit;
        static PatchSwitch _spiral;

        // Distance from the middle to the nearest water, per grid, kept until the match ends or resets.
        static readonly Dictionary<nint, int> CoastRing = new();

        /// <summary>
        /// Whether a building type has any tile that must stand in water, keyed by type pointer;
        /// nothing in this class clears it.
        /// </summary>
        static readonly Dictionary<nint, bool> WaterTypes = new();

        internal static void Install(Patcher patcher)
        {
            _turn = patcher.Switch(
                "AIPlay", "BuildAndClean", typeof(AiPlacement),
                nameof(TurnPrefix), nameof(TurnPostfix));
            _somewhere = patcher.Switch(
                "AIPlay", "PlaceBuildingSomewhere", typeof(AiPlacement),
                nameof(SomewherePrefix), nameof(SomewherePostfix));
            _spiral = patcher.Switch(
                "SpiralGrid", "Enumerate", typeof(AiPlacement),
                nameof(EnumeratePrefix), null);

            Options.AiSearchNearTown.SettingChanged +=
                (_, _) => Refresh();

            Match.Ended += CoastRing.Clear;
            Match.Reset += CoastRing.Clear;
        }

        internal static int CurrentLimit => _limit;

        internal static void Refresh()
        {
            bool on = Plugin.On
                      && Options.AiSearchNearTown.Value;

            _turn.On = on;
            _somewhere.On = on;
            _spiral.On = on;

            // Drops the town size and the limit, so a cap from an earlier computation does not
            // stay in force after the setting changes.
            _town = _limit = 0;
        }

        internal static bool TurnPrefix(BuildData data)
        {
            // Without a hammer the game skips its own build step, so no square is worked out; the
            // turn still runs.
            if (!HasHammer(data))
                return true;

            // Cleared first so that every early return below leaves the spiral uncapped.
            _limit = _coast = _town = 0;
            try
            {
                var grid = data?.Island?.grid;
                if (grid == null)
                    return true;

                int side = grid.size.x;
                if (side <= NormalSide)
                    return true;

                // Centre index; a side of 99 gives 49.
                int middle = (side - 1) / 2;

                // Largest Chebyshev distance from the centre to any building that does not need
                // water, so the town square covers every land building.
                int reach = 0;
                var iterator = grid.Buildings.GetEnumerator();
                while (iterator.MoveNext())
                {
                    var building = iterator.Current;
                    if (NeedsWater(building.type))
                        continue;

                    int2 pos = building.transform.position;
                    reach = Math.Max(reach, Math.Max(
                        Math.Abs(pos.x - middle), Math.Abs(pos.y - middle)));
                }

                // Example: side 99 and reach 20 give max(49, 2*28+1) = 57; water nearest at 40
                // gives coast max(57, 97) = 97, and both are kept because they are below 99.
                int town = Math.Max(NormalSide, 2 * (reach + Margin) + 1);
                int coast = Math.Max(town, 2 * (NearestWater(grid, middle) + Margin) + 1);

                // A square as wide as the island would cap nothing, so it is stored as 0.
                _town = town < side ? town : 0;
                _coast = coast < side ? coast : 0;
                // The town size is the default until a building that needs water switches it.
                _limit = _town;
            }
            catch (Exception ex)
            {
                // Any failure drops every cap, so the game searches the whole island.
                _limit = _coast = _town = 0;
                Plugin.L.LogWarning($"[ai] search area: {ex.Message}");
            }

            return true;
        }

        // Without a hammer in storage the game skips the turn's build step.
        static bool HasHammer(BuildData data)
        {
            try
            {
                return data?.Island?.statistics == null
                       || data.Island.statistics.Storage.stored.hammer >= 1;
            }
            catch (Exception)
            {
                // An error counts as having a hammer, so the sizes are still computed.
                return true;
            }
        }

        internal static void TurnPostfix() => _limit = _coast = _town = 0;

        // Distance from the middle to the nearest water, searched ring by ring; cached per grid.
        static int NearestWater(IslandGrid grid, int c)
        {
            // The cached distance holds until Match.Ended or Match.Reset clears the cache.
            if (CoastRing.TryGetValue(grid.Pointer, out int cached))
                return cached;

            // Starting at c means that finding no water reports the centre's distance to the edge.
            // Ring d checks the four sides of the square at distance d; d = 1 covers the eight
            // tiles around the centre.
            int reach = c;
            for (int d = 1; d <= c && reach == c; d++)
            {
                for (int i = -d; i <= d && reach == c; i++)
                    if (IsWater(grid, c + i, c - d) || IsWater(grid, c + i, c + d)
                        || IsWater(grid, c - d, c + i) || IsWater(grid, c + d, c + i))
                        reach = d;
            }

            CoastRing[grid.Pointer] = reach;
            return reach;
        }

        static bool IsWater(IslandGrid grid, int x, int y)
            => grid.Ground(new int2(x, y)) == GroundTile.Water;

        internal static void SomewherePrefix(BuildingType buildingType)
        {
            try
            {
                // Buildings that need water get the coast square, which is never smaller than the
                // town square.
                _limit = NeedsWater(buildingType) ? _coast : _town;
            }
            catch (Exception)
            {
                _limit = 0;
            }
        }

        // Result cached per type pointer.
        static bool NeedsWater(BuildingType type)
        {
            if (type == null)
                return false;

            if (WaterTypes.TryGetValue(type.Pointer, out bool cached))
                return cached;

            var local = type.localPositionsInWater;
            bool result = local != null && local.Length > 0;
            WaterTypes[type.Pointer] = result;
            return result;
        }

        /// <summary>
        /// Restores the town square for the next building this turn.
        /// </summary>
        internal static void SomewherePostfix(bool __result) => _limit = _town;

        // Caps the spiral's size at the current limit.
        internal static void EnumeratePrefix(ref int size)
        {
            // For example, a limit of 57 and a requested size of 99 give 57; a request of 57 or
            // less is left alone.
            if (_limit > 0 && size > _limit) size = _limit;
        }
    }
}
