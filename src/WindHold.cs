using UnityEngine;

namespace WindTotem
{
    /// <summary>
    /// One global wind override shared by all orbs. While an orb is held, Command forces its wind
    /// every frame. Release then starts a 60-second hold during which SetNewWindTarget is pinned to
    /// the last commanded vector. The hold counts down in unscaled time and pauses while timeScale
    /// is 0 or less. Wind's Awake and LoadWind, and any load during a hold, clear it.
    /// </summary>
    internal static class WindHold
    {
        private static PortableWindOrb owner;
        private static Vector3 commanded;
        private static float remaining;
        internal static bool Active => remaining > 0f;

        internal static void Command(PortableWindOrb orb, Vector3 wind)
        {
            owner = orb;
            commanded = wind;
            // Remaining stays at zero during direct control, so the lock is off while the orb is
            // held.
            remaining = 0f;
            Wind.instance.ForceNewWind(wind);
        }

        internal static void Release(PortableWindOrb orb)
        {
            if (owner != orb || !Wind.instance) return;
            owner = null;
            // The owner is cleared, but no hold starts during loading, sleep or recovery.
            if (GameState.currentlyLoading || GameState.sleeping || GameState.recovering) return;
            remaining = 60f;
            Wind.instance.ForceNewWind(commanded);
        }

        internal static void Reset() { owner = null; remaining = 0f; }

        internal static void Advance(float realSeconds, bool paused)
        {
            if (!Active || paused) return;
            remaining = Mathf.Max(0f, remaining - realSeconds);
            if (Active || !Wind.instance) return;
            // The current wind is saved around the call and put back, so ending the hold does not
            // make it jump.
            var current = Wind.currentWind;
            Wind.instance.ForceNewWind(commanded);
            Wind.currentWind = current;
        }

        [HarmonyLib.HarmonyPatch(typeof(Wind), "Update")]
        private static class Tick
        {
            private static void Prefix(Wind __instance)
            {
                if (!Active) return;
                if (GameState.currentlyLoading) { Reset(); return; }
                Advance(Time.unscaledDeltaTime, Time.timeScale <= 0f);
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Wind), "SetNewWindTarget")]
        private static class LockBase
        {
            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.First)]
            private static bool Prefix(Wind __instance, ref Vector3 ___currentWindTarget)
            {
                if (!Active) return true;
                Wind.currentBaseWind = commanded;
                __instance.outCurrentBaseWind = commanded;
                ___currentWindTarget = commanded;
                return false;
            }

            [HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
            private static void Postfix(Wind __instance, ref Vector3 ___currentWindTarget)
            {
                if (!Active) return;
                Wind.currentBaseWind = commanded;
                __instance.outCurrentBaseWind = commanded;
                ___currentWindTarget = commanded;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Wind), "Awake")]
        private static class NewSession
        { private static void Prefix() => Reset(); }

        [HarmonyLib.HarmonyPatch(typeof(Wind), "LoadWind")]
        private static class Load
        { private static void Prefix() => Reset(); }
    }
}
