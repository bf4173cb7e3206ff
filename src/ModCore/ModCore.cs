/*
 * Hook turns on patcher switches that make GameManager's EndMatch and ResetMatch call AfterEnd and
 * AfterReset. Those pass each call on to whoever subscribed to Ended or Reset.
 */
using System;
using MelsaNex.ModCore.Tools;

namespace MelsaNex.ModCore
{
    public static class ModCore
    {
        // The game's match: events raised after its own end and reset methods ran.
        public static class Match
        {
            public static event Action Ended;
            public static event Action Reset;

            public static void Hook(Patcher patcher)
            {
                patcher.Switch("GameManager", "EndMatch", typeof(Match), null, nameof(AfterEnd)).On = true;
                patcher.Switch("GameManager", "ResetMatch", typeof(Match), null, nameof(AfterReset)).On = true;
            }

            /// <summary>
            /// With no subscriber, ?. skips the call.
            /// </summary>
            static void AfterEnd() => Ended?.Invoke();
            static void AfterReset() => Reset?.Invoke();
        }
    }
}
