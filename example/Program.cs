// The host's part: the loader starts the plug-in, then the game plays one AI turn on a wide island,
// a few frames of four units, and ends the match. The settings are in config/MelsaNex.Optimization.cfg.
using System;
using DiceKingdoms.Game;
using MelsaNex.Optimization;
using Unity.Mathematics;
using UnityEngine;

const int side = 101, middle = 50;

// Land up to 35 tiles from the middle, water round it, a town and a few trees.
var grid = new IslandGrid(side, 2463534242);
for (int y = 0; y < side; y++)
    for (int x = 0; x < side; x++)
        if (Math.Max(Math.Abs(x - middle), Math.Abs(y - middle)) <= 35)
            grid.SetGround(new int2(x, y), (x * y) % 5 == 0 ? GroundTile.Sand : GroundTile.Grass);
for (int i = 0; i < 12; i++)
    grid.SetNature(new int2(middle - 6 + i, middle + 3), i % 3);

var hall = new BuildingType("Hall", [new(0, 0), new(1, 0), new(0, 1), new(1, 1)]);
grid.Add(new Building(hall, new int2(middle, middle)));
grid.Add(new Building(hall, new int2(middle + 20, middle - 4)));
var island = new Island(grid) { statistics = new IslandStatistics() };
island.statistics.Storage.stored.hammer = 3;

new Plugin().Load();

var house = new BuildingType("House", [new(0, 0), new(1, 0), new(0, 1), new(1, 1)]);
house.cost[0] = 5;
house.health = 40;
var farm = new BuildingType("Farm", [new(0, 0), new(1, 0), new(2, 0), new(0, 1), new(1, 1), new(2, 1)]);
farm.cost[1] = 8;
farm.walls = 1;
farm.bulk = 4;
farm.wallCost[0] = 1;
var harbor = new BuildingType("Harbor", [new(0, 0), new(1, 0)], [new(1, 0)]);
harbor.cost[0] = 12;
var data = new BuildData(island, house, farm, harbor);
data.toolCost[2] = 1;

new AIPlay().BuildAndClean(data);
foreach (var building in grid.Buildings)
    Console.WriteLine($"{building.type.name,-6} at {building.transform.position}");
Console.WriteLine($"tiles walked by the game's own search: {SpiralGrid.Walked}");

var units = new[] { new UnitVisual(), new UnitVisual(), new UnitVisual(), new UnitVisual() };
for (int frame = 1; frame <= 6; frame++)
{
    Time.frameCount = frame;
    foreach (var unit in units)
    {
        unit.Update();
        unit.SpawnParticles();
    }
}

Console.WriteLine($"unit updates: {UnitVisual.Updates} of 24, particles spawned: {UnitVisual.Particles} of 24");
GameManager.EndMatch();
Console.WriteLine("match ended");
