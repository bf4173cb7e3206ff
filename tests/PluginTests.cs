/*
 * Checks the config path and the unit patches. Start takes config text, or null to leave the file
 * as it is, and UnitVisual's static counters show how many particles and updates the game's code
 * ran. Entries are changed through Options mid-test to show that each patch reads its switch on
 * every call.
 */
using System.IO;
using System.Linq;
using DiceKingdoms.Game;
using MelsaNex.Optimization;
using UnityEngine;
using Xunit;
using static Tests.Host;

namespace Tests
{
    public class PluginTests
    {
        /// <summary>
        /// Taking the counter's difference leaves out particles counted earlier in the run.
        /// </summary>
        static int Spawned(UnitVisual unit)
        {
            int before = UnitVisual.Particles;
            unit.SpawnParticles();
            return UnitVisual.Particles - before;
        }

        [Fact]
        public void StartReadsTheConfigFileAndWritesItsDefaults()
        {
            Start("");
            var unit = new UnitVisual();
            Assert.Contains("NoParticles = False", File.ReadAllText(ConfigPath));
            Assert.Equal(1, Spawned(unit));

            File.WriteAllText(ConfigPath, File.ReadAllText(ConfigPath).Replace("NoParticles = False", "NoParticles = true"));
            // The edited file is read back; bool parsing ignores case, so true and True both work.
            Start(null);
            Assert.Equal(0, Spawned(unit));
        }

        [Fact]
        public void MasterSwitchOffTurnsEveryPatchOff()
        {
            Start("[General]\nEnabled = true\n[Combat]\nNoParticles = true\nUnitUpdateEvery = 1000\n");
            var island = Island(Grid(7, 3));
            var unit = new UnitVisual();

            Options.Enabled.Value = false;
            Assert.Equal(1, Spawned(unit));
            int updates = UnitVisual.Updates;
            // Three frames in a row give three updates, so the 1000-frame spacing is off too.
            for (int frame = 1; frame <= 3; frame++) unit.Update();
            Assert.Equal(updates + 3, UnitVisual.Updates);
            // The game's own search walks its spiral again.
            Assert.Equal(49, Turn(island, Type("House", 1)));

            Options.Enabled.Value = true;
            Assert.Equal(0, Spawned(unit));
            // Back on, the default AiFastSearch takes over from the game's spiral, leaving Turn a
            // count of 0.
            Assert.Equal(0, Turn(island, Type("House", 1)));
        }

        [Fact]
        public void NoParticlesSkipsThemUntilSwitchedOff()
        {
            Start("[Combat]\nNoParticles = true\n");
            var unit = new UnitVisual();
            Assert.Equal(0, Spawned(unit));

            Options.NoParticles.Value = false;
            Assert.Equal(1, Spawned(unit));
        }

        static bool Updated(UnitVisual unit, int frame)
        {
            // Setting the frame by hand makes each call stand for that one frame.
            Time.frameCount = frame;
            int before = UnitVisual.Updates;
            unit.Update();
            return UnitVisual.Updates > before;
        }

        [Fact]
        public void UnitsUpdateOnOneFrameInN()
        {
            Start("[Combat]\nUnitUpdateEvery = 3\n");
            var units = Enumerable.Range(0, 8).Select(_ => new UnitVisual()).ToArray();
            // The frames, of 1 to 6, on which each unit updated; spread by address.
            var frames = units.Select(unit => string.Concat(Enumerable.Range(1, 6).Where(frame => Updated(unit, frame)))).ToArray();
            // One update in three over frames 1 to 6 gives frames 1 and 4, 2 and 5, or 3 and 6.
            Assert.All(frames, updated => Assert.Contains(updated, new[] { "14", "25", "36" }));
            Assert.True(frames.Distinct().Count() > 1);

            Options.UnitUpdateEvery.Value = 1;
            Assert.All(units, unit => Assert.True(Updated(unit, 7) && Updated(unit, 8)));
        }
    }
}
