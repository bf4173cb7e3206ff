/*
 * Holds the plug-in's switches as config entries. Bind must run once with the loader's config file
 * before any of them is read, since every field stays null until then. Each entry starts from the
 * file's value, or from the default where the file has none, and its Value can still change at run
 * time.
 */
using BepInEx.Configuration;

namespace MelsaNex.Optimization
{
    // The settings, read from the loader's config file.
    internal static class Options
    {
        internal static ConfigEntry<bool> Enabled;
        internal static ConfigEntry<bool> AiSearchNearTown;
        internal static ConfigEntry<bool> AiFastSearch;
        internal static ConfigEntry<bool> AiFastSearchVerify;
        internal static ConfigEntry<bool> NoParticles;
        internal static ConfigEntry<int> UnitUpdateEvery;

        internal static void Bind(ConfigFile config)
        {
            Enabled = config.Bind("General", "Enabled", true,
                "Master switch: off, every change below is off.");
            AiSearchNearTown = config.Bind("AI", "AiSearchNearTown", true,
                "On islands wider than 49, the AI looks for building sites only in a square around its town.");
            AiFastSearch = config.Bind("AI", "AiFastSearch", true,
                "The AI's building-site search runs in the plug-in in place of the game's.");
            AiFastSearchVerify = config.Bind("AI", "AiFastSearchVerify", false,
                "Runs both searches, keeps the game's result and logs every difference.");
            NoParticles = config.Bind("Combat", "NoParticles", false,
                "Units spawn no particles.");
            // Bind sets no lower bound, so a 0 or negative count from the file reaches its readers
            // as written.
            UnitUpdateEvery = config.Bind("Combat", "UnitUpdateEvery", 1,
                "Each unit's display updates once every this many frames; 1 is every frame.");
        }
    }
}
