/*
 * Checks the near-town cap on the AI's building-site search while the game's own search runs. Each
 * test builds an island, runs a turn placing the given types, and compares Turn's count with the
 * summed areas of the squares it expects to be searched. A square's side is 2*(reach+8)+1, and the
 * whole island is searched where that is wider than the island.
 */
using DiceKingdoms.Game;
using MelsaNex.Optimization;
using Unity.Mathematics;
using Xunit;
using static Tests.Host;

namespace Tests
{
    // The game's own search walks the spiral, so the fast search is off here.
    public class AiPlacementTests
    {
        const string GameSearch = "[AI]\nAiFastSearch = false\n";

        static readonly BuildingType House = Type("House", 1);
        static readonly BuildingType Harbor = Type("Harbor", 1, new int2(1, 0));

        // 101 wide, land to 40 from the middle, a town reaching 20 and a harbor at the shore.
        static Island Town()
        {
            var grid = Grid(101, 40);
            grid.Add(new Building(Type("Hall", 0), new int2(70, 50)));
            grid.Add(new Building(Harbor, new int2(90, 50)));
            return Island(grid);
        }

        [Fact]
        public void EachPlacementIsCappedAtItsSquare()
        {
            Start(GameSearch);
            // Town 2*(20+8)+1 = 57, coast 2*(41+8)+1 = 99, then the town square again.
            Assert.Equal(57 * 57 + 99 * 99 + 57 * 57, Turn(Town(), House, Harbor, House));
            // The limit is back to 0 after the turn, so it cannot carry into a later search.
            Assert.Equal(0, AiPlacement.CurrentLimit);
        }

        [Fact]
        public void SmallIslandsAndSquaresCoveringTheIslandAreNotCapped()
        {
            Start(GameSearch);
            // Width 49 is not over the 49 threshold, so the whole island is searched without a
            // cap.
            Assert.Equal(49 * 49, Turn(Island(Grid(49, 24)), House));

            // No water: the coast square 2*(30+8)+1 and the town square 2*(25+8)+1 exceed 61.
            var grid = Grid(61, 30);
            // Column 55 puts the town's reach at 25 from the middle column 30.
            grid.Add(new Building(House, new int2(55, 30)));
            Assert.Equal(2 * 61 * 61, Turn(Island(grid), House, Harbor));
        }

        [Fact]
        public void NoHammerLeavesTheTurnToTheGame()
        {
            Start(GameSearch);
            var island = Island(Grid(101, 40), hammers: 0);
            Assert.Equal(101 * 101, Turn(island, House));
            Assert.Single(island.grid.Buildings);
        }

        [Fact]
        public void SwitchedOffTheCapIsLifted()
        {
            Start(GameSearch);
            var island = Town();
            Options.AiSearchNearTown.Value = false;
            Assert.Equal(101 * 101, Turn(island, House));
            Options.AiSearchNearTown.Value = true;
            Assert.Equal(57 * 57, Turn(island, House));
        }

        [Fact]
        public void MatchEndAndResetMeasureTheCoastAgain()
        {
            Start(GameSearch);
            var island = Island(Grid(101, 40));
            Assert.Equal(99 * 99, Turn(island, Harbor));

            island.grid.SetGround(new int2(80, 50), GroundTile.Water);
            // Water now lies 30 from the middle, but the coast reach kept from the first turn
            // still gives 99.
            Assert.Equal(99 * 99, Turn(island, Harbor));
            GameManager.EndMatch();
            // EndMatch makes it measure again: 2*(30+8)+1 = 77.
            Assert.Equal(77 * 77, Turn(island, Harbor));

            island.grid.SetGround(new int2(70, 50), GroundTile.Water);
            Assert.Equal(77 * 77, Turn(island, Harbor));
            GameManager.ResetMatch();
            Assert.Equal(57 * 57, Turn(island, Harbor));
        }
    }
}
