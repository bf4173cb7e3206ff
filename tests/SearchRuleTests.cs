using DiceKingdoms.Game;
using MelsaNex.Optimization;
using Unity.Mathematics;
using Xunit;
using static Tests.Host;

namespace Tests
{
    // Context.Run on small islands; a 1-tile type of cost 3, clearing a tile costs 2 of resource 1.
    // The spiral of a 5-wide island: (2,2) (3,2) (3,3) (2,3) (1,3) (1,2) (1,1) (2,1) (3,1) (4,1) ...
    public class SearchRuleTests
    {
        static readonly BuildingType Hall = Type("Hall", 0);

        // The result as ints: found flag in [0], x and y in [4] and [5], rotation in [6], costs from [12].
        static unsafe int[] Run(IslandGrid grid, BuildingType type, bool wonder = false)
        {
            var data = new BuildData(new Island(grid));
            data.toolCost[1] = 2;
            var context = new AiSearch.Context();
            Assert.True(context.Init(0, data.Pointer, type.Pointer, wonder ? 1 : 0));
            var result = new int[20];
            fixed (int* r = result) context.Run((byte*)r);
            return result;
        }

        static void Site(int x, int y, int[] r) => Assert.Equal((1, x, y), (r[0] & 0xff, r[4], r[5]));

        // The game's xorshift32, draws times.
        static uint Drawn(uint state, int draws)
        {
            for (int i = 0; i < draws; i++)
            {
                state ^= state << 13;
                state ^= state >> 17;
                state ^= state << 5;
            }

            return state;
        }

        [Fact]
        public void CheapestSiteWinsAndTiesGoToTheEarlierTile()
        {
            var grid = Grid(5, 2);
            grid.SetRemains(new int2(2, 2));
            grid.SetNature(new int2(3, 2), 1);
            int[] result = Run(grid, Type("House", 3));

            Site(3, 3, result);
            Assert.Equal((3, 0), (result[12], result[13]));
            // One draw for each of the 25 tiles; the third tile's draw picked its rotation.
            Assert.Equal(Drawn(1, 25), grid.random);
            Assert.Equal((int)(((ulong)Drawn(1, 2) * 4) >> 32), result[6]);
        }

        [Fact]
        public void ProximityCountsWantedNeighboursFirst()
        {
            var grid = Grid(5, 2);
            grid.SetNature(new int2(4, 2), 2);
            grid.SetNature(new int2(4, 4), 2);
            grid.SetRemains(new int2(3, 3));
            var farm = Type("Farm", 3);
            farm.wants = Wants.Nature;
            farm.wantedNature = 2;
            // (3,2) has one, (3,3) and (4,3) two; (4,3) costs less.
            Site(4, 3, Run(grid, farm));

            farm.wantedNature = 7;
            Assert.Equal(0, Run(grid, farm)[0] & 0xff);

            grid = Grid(5, 2);
            grid.Add(new Building(Hall, new int2(0, 0)));
            grid.Add(new Building(Type("Shed", 0), new int2(3, 3)));
            var mill = Type("Mill", 3);
            mill.wants = Wants.Building;
            mill.wantedType = Hall;
            Site(1, 1, Run(grid, mill));
        }

        [Fact]
        public void FootprintTilesCostRejectOrAreReserved()
        {
            var grid = Grid(5, 2);
            grid.SetNature(new int2(2, 2), 5);
            grid.Reserve(new int2(3, 2));
            grid.SetNature(new int2(3, 3), 4);
            var house = Type("House", 3);
            int[] result = Run(grid, house);
            Site(3, 3, result);
            Assert.Equal(0, result[13]);
            Site(3, 2, Run(grid, house, wonder: true));

            // The only land tile: remains and a tree cost the tool once.
            grid = Grid(5, 0);
            grid.SetRemains(new int2(2, 2));
            grid.SetNature(new int2(2, 2), 0);
            result = Run(grid, house);
            Site(2, 2, result);
            Assert.Equal(2, result[13]);
            Assert.Equal(Drawn(1, 1), grid.random);
        }

        [Fact]
        public void WallRingCostsToolsAndSegments()
        {
            // Round the middle: cliffs and roads passed over, a tree, remains, a building, grass.
            var grid = Grid(5, 1);
            grid.SetGround(new int2(1, 1), GroundTile.Cliff);
            grid.SetGround(new int2(3, 3), GroundTile.Cliff);
            grid.SetGround(new int2(1, 2), GroundTile.Road);
            grid.SetGround(new int2(3, 2), GroundTile.Road);
            grid.SetGround(new int2(2, 1), GroundTile.Sand);
            grid.SetNature(new int2(2, 1), 5);
            grid.SetRemains(new int2(3, 1));
            grid.Add(new Building(Hall, new int2(1, 3)));
            var fort = Type("Fort", 3);
            fort.walls = 1;
            fort.bulk = 3;
            fort.wallCost[0] = 10;

            // Three ring tiles: one segment, two cleared.
            int[] result = Run(grid, fort);
            Site(2, 2, result);
            Assert.Equal((13, 4), (result[12], result[13]));

            grid.SetGround(new int2(3, 2), GroundTile.Water);
            Assert.Equal(0, Run(grid, fort)[0] & 0xff);
        }

        [Fact]
        public void DistanceAndWaterAnchorAndQuarterTurns()
        {
            var far = Type("Tower", 3);
            far.minDistance = 3;
            Site(4, 1, Run(Grid(5, 2), far));

            // Water but the last row: anchor in water, its land tile turned onto that row.
            var grid = Grid(5, -1);
            for (int x = 0; x < 5; x++) grid.SetGround(new int2(x, 4), GroundTile.Grass);
            var jetty = new BuildingType("Jetty", [new(0, 0), new(1, 0)], [new(0, 0)]);
            int[] result = Run(grid, jetty);
            Site(3, 3, result);
            Assert.Equal(1, result[6]);
        }

        [Fact]
        public void InitRefusesWhatItCannotRead()
        {
            Start("");
            var walled = Type("Fort", 3);
            walled.walls = 1;
            var data = new BuildData(new Island(Grid(5, 2)));
            Assert.False(new AiSearch.Context().Init(0, new BuildData(null).Pointer, walled.Pointer, 0));
            Assert.False(new AiSearch.Context().Init(0, data.Pointer, new BuildingType("Empty", []).Pointer, 0));
            Assert.False(new AiSearch.Context().Init(0, data.Pointer, walled.Pointer, 0));
        }
    }
}
