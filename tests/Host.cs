using System;
using System.IO;
using DiceKingdoms.Game;
using HarmonyLib;
using MelsaNex.Optimization;
using Unity.Mathematics;
using Xunit;

// The plug-in's patches and counters are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    // The loader's and the game's part, as the example plays it.
    static class Host
    {
        internal const string ConfigPath = "config/MelsaNex.Optimization.cfg";

        // Loads the plug-in with this config file; null keeps the file that is there.
        internal static void Start(string settings)
        {
            if (Plugin.L != null)
            {
                // The plug-in before this one takes its patches off.
                Options.Enabled.Value = false;
                new Harmony("tests").UnpatchAll();
            }

            if (settings != null)
            {
                Directory.CreateDirectory("config");
                File.WriteAllText(ConfigPath, settings);
            }

            new Plugin().Load();
        }

        // What the plug-in logs while action runs.
        internal static string Log(Action action)
        {
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try { action(); }
            finally { Console.SetOut(console); }
            return log.ToString();
        }

        // Land up to land tiles from the middle in either axis, water beyond.
        internal static IslandGrid Grid(int side, int land, uint seed = 1)
        {
            var grid = new IslandGrid(side, seed);
            int middle = (side - 1) / 2;
            for (int y = 0; y < side; y++)
                for (int x = 0; x < side; x++)
                    if (Math.Max(Math.Abs(x - middle), Math.Abs(y - middle)) <= land)
                        grid.SetGround(new int2(x, y), GroundTile.Grass);
            return grid;
        }

        internal static BuildingType Type(string name, int cost, params int2[] water)
        {
            var type = new BuildingType(name, water.Length > 0 ? [new(0, 0), .. water] : [new(0, 0)], water);
            type.cost[0] = cost;
            return type;
        }

        // One AI turn; the tiles that the game's own spiral walked in it.
        internal static int Turn(Island island, params BuildingType[] wanted)
        {
            int walked = SpiralGrid.Walked;
            new AIPlay().BuildAndClean(new BuildData(island, wanted));
            return SpiralGrid.Walked - walked;
        }

        internal static Island Island(IslandGrid grid, int hammers = 1)
        {
            var island = new Island(grid) { statistics = new IslandStatistics() };
            island.statistics.Storage.stored.hammer = hammers;
            return island;
        }
    }
}
