using System.Linq;
using DiceKingdoms.Game;
using MelsaNex.Optimization;
using Unity.Mathematics;
using Xunit;
using static Tests.Host;

namespace Tests
{
    public class AiSearchTests
    {
        // A tree of kind 5 in the middle: the game's first fit takes the middle, the fast search,
        // which may not clear it, the next tile of the spiral.
        static Island Wooded(out IslandGrid grid)
        {
            grid = Grid(7, 3, seed: 7);
            grid.SetNature(new int2(3, 3), 5);
            return Island(grid);
        }

        static int2 Placed(IslandGrid grid) => grid.Buildings.Single().transform.position;

        [Fact]
        public void FastSearchPlacesWhereRunChooses()
        {
            Start("");
            int searches = AiSearch.Searches;
            Assert.Equal(0, Turn(Wooded(out var grid), Type("House", 1)));
            Assert.Equal(new int2(4, 3), Placed(grid));
            Assert.Equal(searches + 1, AiSearch.Searches);
        }

        [Fact]
        public void SwitchedOffTheGameSearchesAgain()
        {
            Start("");
            Options.AiFastSearch.Value = false;
            Turn(Wooded(out var grid), Type("House", 1));
            Assert.Equal(new int2(3, 3), Placed(grid));

            Options.AiFastSearch.Value = true;
            Turn(Wooded(out grid), Type("House", 1));
            Assert.Equal(new int2(4, 3), Placed(grid));
        }

        [Fact]
        public void UnreadableStateFallsBackToTheGame()
        {
            Start("");
            int fallbacks = AiSearch.Fallbacks;
            string log = Log(() => Turn(Island(null), Type("House", 1), Type("Hut", 1)));
            Assert.Equal(fallbacks + 2, AiSearch.Fallbacks);
            Assert.Single(log.Split('\n'), line => line.Contains("[ai] game's search used: no grid"));
        }

        [Fact]
        public void VerifyKeepsTheGameResultAndLogsTheDifference()
        {
            Start("[AI]\nAiFastSearchVerify = true\n");
            int mismatches = AiSearch.Mismatches;
            var island = Wooded(out var grid);
            string log = Log(() => Turn(island, Type("House", 1)));
            Assert.Contains("[ai-verify] DIFFERENT for House (square 7): fast (4,3)", log);
            Assert.Equal(new int2(3, 3), Placed(grid));
            // The game's search draws no number: its random state, the one kept, is the start.
            Assert.Equal(7u, grid.random);
            Assert.Equal(mismatches + 1, AiSearch.Mismatches);
        }

        [Fact]
        public void TheSearchKeepsToTheTownSquare()
        {
            Start("");
            // Land only in the middle, built on, and far out at (90, 90), outside the square of 49.
            var grid = Grid(101, 0);
            grid.Add(new Building(Type("Hall", 0), new int2(50, 50)));
            grid.SetGround(new int2(90, 90), GroundTile.Grass);
            var island = Island(grid);

            Turn(island, Type("House", 1));
            Assert.Single(grid.Buildings);
            Options.AiSearchNearTown.Value = false;
            Turn(island, Type("House", 1));
            Assert.Equal(new int2(90, 90), grid.Buildings.Last().transform.position);
        }
    }
}
