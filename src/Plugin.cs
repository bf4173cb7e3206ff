using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using MelsaNex.ModCore.Tools;
using static MelsaNex.ModCore.ModCore;

namespace MelsaNex.Optimization
{
    // The loader finds this class and calls Load once.
    [BepInPlugin(Id, "Optimization", "1.0.0")]
    public class Plugin : BasePlugin
    {
        const string Id = "MelsaNex.Optimization";

        internal static ManualLogSource L;

        // The master switch: off, every feature is off.
        internal static bool On => Options.Enabled.Value;

        public override void Load()
        {
            L = Log;
            Options.Bind(Config);

            var patcher = new Patcher(Id);
            AiPlacement.Install(patcher);
            CombatEffects.Install(patcher);
            Match.Hook(patcher);

            // AiSearch patches native code itself, so it has no Install.
            Options.AiFastSearch.SettingChanged += (_, _) => AiSearch.Refresh();
            Options.AiFastSearchVerify.SettingChanged += (_, _) => AiSearch.Refresh();
            Options.Enabled.SettingChanged += (_, _) => Refresh();

            Refresh();
        }

        static void Refresh()
        {
            AiPlacement.Refresh();
            AiSearch.Refresh();
            CombatEffects.Refresh();
        }
    }
}
