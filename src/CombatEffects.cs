using System.Runtime.CompilerServices;
using MelsaNex.ModCore.Tools;
using UnityEngine;

namespace MelsaNex.Optimization
{
    // Two optional replacements for the per-frame cost of combat: unit particles are not
    // spawned, and unit displays update only every n-th frame. Both are presentation only.
    internal static class CombatEffects
    {
        static PatchSwitch _particles;
        static PatchSwitch _update;

        internal static void Install(Patcher patcher)
        {
            _particles = patcher.Switch(
                "UnitVisual", "SpawnParticles", typeof(CombatEffects),
                nameof(SpawnParticlesPrefix), null);
            _update = patcher.Switch(
                "UnitVisual", "Update", typeof(CombatEffects), nameof(UnitUpdatePrefix), null);

            Options.NoParticles.SettingChanged += (_, _) => Refresh();
            Options.UnitUpdateEvery.SettingChanged += (_, _) => Refresh();
        }

        internal static void Refresh()
        {
            _particles.On = Plugin.On && Options.NoParticles.Value;
            // A value of 1 or less means every frame, so the patch is off.
            _update.On = Plugin.On && Options.UnitUpdateEvery.Value > 1;
        }

        /// <summary>
        /// Always false, so no particles are spawned while the switch is on.
        /// </summary>
        internal static bool SpawnParticlesPrefix() => false;

        // Each unit updates on its own frame of every n, spread by its address.
        internal static bool UnitUpdatePrefix(object __instance)
        {
            int n = Options.UnitUpdateEvery.Value;
            // n is above 1 whenever this runs. The uint cast keeps the remainder non-negative.
            // For example, with n = 3, frame 10 and address part 2, the sum 12 updates this frame.
            return ((uint)(Time.frameCount + (int)(Mem.PtrOf(__instance) >> 5))) % (uint)n == 0u;
        }
    }
}
