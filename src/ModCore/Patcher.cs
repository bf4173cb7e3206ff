using System;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;

namespace MelsaNex.ModCore.Tools
{
    // Harmony patches on the game's methods that are switched on and off.
    public sealed class Patcher(string id)
    {
        readonly Harmony _harmony = new(id);

        // The game's method found by its type's name; the patch methods by name in patches.
        public PatchSwitch Switch(string typeName, string methodName, Type patches, string prefix, string postfix)
        {
            var original = AccessTools.Method(AccessTools.TypeByName(typeName), methodName)
                           ?? throw new MissingMethodException(typeName, methodName);
            return new PatchSwitch(_harmony, original,
                prefix == null ? null : AccessTools.Method(patches, prefix),
                postfix == null ? null : AccessTools.Method(patches, postfix));
        }
    }

    public sealed class PatchSwitch(Harmony harmony, MethodBase original, MethodInfo prefix, MethodInfo postfix)
    {
        bool _on;

        public bool On
        {
            get => _on;
            set
            {
                if (value == _on) return;
                if (value)
                {
                    harmony.Patch(original,
                        prefix == null ? null : new HarmonyMethod(prefix),
                        postfix == null ? null : new HarmonyMethod(postfix));
                }
                else
                {
                    // Only this switch's own patches come off.
                    if (prefix != null) harmony.Unpatch(original, prefix);
                    if (postfix != null) harmony.Unpatch(original, postfix);
                }

                _on = value;
            }
        }
    }

    public static class Mem
    {
        // The game object's address in native memory.
        public static nint PtrOf(object instance) => instance is Il2CppObjectBase game ? game.Pointer : 0;
    }
}
