/*
 * Gives two NPCs proximity-triggered quest replies, but only while the quest save is valid, at
 * stage 1 and the game is not loading, just started, sleeping or recovering. A PortDude on port
 * index 20 gets a HappyBayClue that shows a fixed speech bubble. The carrier-18 "transport dude"
 * found under island scenery 18 gets one that opens the cargo carrier UI instead, and its own
 * trigger handlers are suppressed meanwhile. When that UI opens for carrier 18, a
 * HappyBayServiceClue hides the UI's visuals, shows a speech bubble and moves the service button
 * under it. Every later ShowUI or HideUI first undoes that change.
 */
using UnityEngine;

namespace WindTotem
{
    internal static class HappyBayClues
    {
        /// <summary>
        /// Every listed condition must hold, and it is re-read each frame by the clue components
        /// and the trigger prefixes, so any one changing closes the clue at once.
        /// </summary>
        internal static bool Eligible =>
            QuestSave.Valid && QuestSave.Progress.Stage == 1 && !GameState.currentlyLoading &&
            !GameState.justStarted && !GameState.sleeping && !GameState.recovering;

        /// <summary>
        /// The Unity bool check rejects null and destroyed objects. Both the carrier index and the
        /// exact object name must match.
        /// </summary>
        internal static bool IsLee(CargoTransportDude dude) =>
            dude && dude.carrierIndex == 18 && dude.name == "transport dude";

        /// <summary>
        /// Reuses an existing HappyBayClue, so repeated calls never stack components. Transport is
        /// overwritten on every call, and the default null puts the clue in speech-bubble mode.
        /// </summary>
        internal static void Attach(GameObject npc, CargoTransportDude transport = null)
        {
            var clue = npc.GetComponent<HappyBayClue>();
            if (!clue) clue = npc.AddComponent<HappyBayClue>();
            clue.Transport = transport;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(PortDude), "Awake")]
    internal static class HappyBayPortInstall
    {
        private static void Postfix(PortDude __instance)
        {
            // A port that is null or destroyed fails the check, so nothing is attached.
            if (__instance.GetPort() && __instance.GetPort().portIndex == 20)
                HappyBayClues.Attach(__instance.gameObject);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(IslandSceneryScene), "Update")]
    internal static class HappyBayLeeInstall
    {
        private static void Postfix(IslandSceneryScene __instance)
        {
            if (__instance.parentIslandIndex != 18) return;
            // The marker component on the scene object keeps the search state between frames.
            var scene = __instance.GetComponent<HappyBayInstalled>();
            if (!scene) scene = __instance.gameObject.AddComponent<HappyBayInstalled>();
            // Once the NPC has been found, Complete stops all further work. Until then the search
            // runs at most once per second of unscaled time; an attempt at 10.2 s sets the next
            // one for 11.2 s.
            if (scene.Complete || Time.unscaledTime < scene.NextAttempt) return;
            scene.NextAttempt = Time.unscaledTime + 1f;
            // Passing true also searches inactive children, so the NPC can be found before it is
            // shown.
            foreach (var dude in __instance.GetComponentsInChildren<CargoTransportDude>(true))
            {
                if (!HappyBayClues.IsLee(dude)) continue;
                HappyBayClues.Attach(dude.gameObject, dude);
                scene.Complete = true;
                return;
            }
        }
    }

    public sealed class HappyBayInstalled : MonoBehaviour
    {
        public bool Complete;
        public float NextAttempt;
    }

    [HarmonyLib.HarmonyPatch(typeof(CargoTransportDude), "OnTriggerEnter")]
    internal static class HappyBayTransportEnter
    { private static bool Prefix(CargoTransportDude __instance) => !HappyBayClues.IsLee(__instance) || !HappyBayClues.Eligible; }
    [HarmonyLib.HarmonyPatch(typeof(CargoTransportDude), "OnTriggerExit")]
    internal static class HappyBayTransportExit
    { private static bool Prefix(CargoTransportDude __instance) => !HappyBayClues.IsLee(__instance) || !HappyBayClues.Eligible; }

    public sealed class HappyBayClue : MonoBehaviour
    {
        public CargoTransportDude Transport;
        private QuestDialogue dialogue;
        private bool open;
        private float retry;

        /// <summary>
        /// The distance check has hysteresis. A clue opens within 4 units with a transport or 3
        /// units without one, and stays open until the player is farther than 5.
        /// </summary>
        private void Update()
        {
            // Without an observer the distance is infinite, so the clue always closes.
            var range = Refs.observerMirror
                ? Vector3.Distance(transform.position, Refs.observerMirror.transform.position)
                : float.PositiveInfinity;
            if (!HappyBayClues.Eligible || range > (open ? 5f : Transport ? 4f : 3f))
            {
                // The carrier UI is hidden only if this clue had opened it, which keeps it from
                // closing a UI opened some other way.
                if (open && Transport && CargoCarrierUI.instance)
                    CargoCarrierUI.instance.HideUI();
                open = false;
                dialogue?.Hide();
                return;
            }
            if (Transport)
            {
                // ShowUI is called only on the transition to open. Because open is set from
                // whether the UI instance exists, a missing UI is tried again on the next frame.
                if (!open && CargoCarrierUI.instance)
                    CargoCarrierUI.instance.ShowUI(transform, Transport.carrierIndex);
                open = CargoCarrierUI.instance;
                return;
            }
            open = true;
            // Create returns null when no template can be captured, so attempts are limited to one
            // every 0.5 s of unscaled time.
            if (dialogue == null && Time.unscaledTime >= retry)
            {
                retry = Time.unscaledTime + 0.5f;
                dialogue = QuestDialogue.Create(transform,
                    "No, I don’t recall a boat like that. Try asking Lee, the cart loader sitting outside. " +
                    "He might have seen it.", null);
            }
            // Called every frame so the bubble follows the player's position and rotation.
            dialogue?.Show(transform, true);
        }

        /// <summary>
        /// Closes whatever this clue opened, because a disabled component stops getting Update
        /// calls.
        /// </summary>
        private void OnDisable()
        {
            if (open && Transport && CargoCarrierUI.instance) CargoCarrierUI.instance.HideUI();
            open = false;
            dialogue?.Hide();
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CargoCarrierUI), "ShowUI")]
    internal static class HappyBayServiceShow
    {
        /// <summary>
        /// Runs before the original, so a previous service clue has put back its renderers and
        /// button before the UI is shown again.
        /// </summary>
        private static void Prefix(CargoCarrierUI __instance)
        { __instance.GetComponent<HappyBayServiceClue>()?.Restore(); }

        private static void Postfix(CargoCarrierUI __instance, Transform transportDude, int carrierIndex)
        {
            // Any other carrier, an ineligible quest or a differently named NPC leaves the UI
            // unchanged, because the prefix has already restored it.
            if (carrierIndex != 18 || !HappyBayClues.Eligible || !transportDude || transportDude.name != "transport dude")
                return;
            var service = __instance.GetComponent<HappyBayServiceClue>();
            if (!service) service = __instance.gameObject.AddComponent<HappyBayServiceClue>();
            // Setting Source enables LateUpdate, which then does the setup.
            service.Source = transportDude;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(CargoCarrierUI), "HideUI")]
    internal static class HappyBayServiceHide
    { private static void Prefix(CargoCarrierUI __instance) { __instance.GetComponent<HappyBayServiceClue>()?.Restore(); } }

    public sealed class HappyBayServiceClue : MonoBehaviour
    {
        public Transform Source;
        /// <summary>
        /// Holds each hidden renderer's earlier enabled state, so Restore puts back exactly what
        /// was there rather than turning everything on.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<Renderer, bool> originalRenderers =
            new System.Collections.Generic.Dictionary<Renderer, bool>();
        private QuestDialogue dialogue;
        private Transform button;
        private Vector3 buttonPosition;
        private Quaternion buttonRotation;
        private Quaternion buttonFaceRotation;
        private Renderer[] buttonRenderers;

        private void LateUpdate()
        {
            if (!Source) return;
            // Restore clears Source, so once eligibility is lost nothing happens again until the
            // next ShowUI.
            if (!HappyBayClues.Eligible) { Restore(); return; }
            // Setup runs once for each Source assignment. Any early return leaves dialogue null,
            // so setup is tried again on the next frame.
            if (dialogue == null)
            {
                var ui = GetComponent<CargoCarrierUI>();
                var script = GetComponentInChildren<CargoCarrierButton>(true);
                if (!script || !ui.buttonText) return;
                // Climbs from the button script to its nearest ancestor that also contains the
                // button text (IsChildOf counts the transform itself). Reaching the UI root means
                // no such ancestor exists below it, and setup stops.
                button = script.transform;
                while (button != transform && !ui.buttonText.transform.IsChildOf(button)) button = button.parent;
                if (button == transform) { button = null; return; }
                // Collected before the dialogue is created under this transform, so the new
                // bubble's own renderers are never hidden.
                var renderers = GetComponentsInChildren<Renderer>(true);
                dialogue = QuestDialogue.Create(transform,
                    "Oh, yes, I remember that boat! You don’t often see a dhow in these waters. I think he headed east. " +
                    "Now, do you need anything hauled? My services are well worth the coin!", null);
                if (dialogue == null) { button = null; return; }
                buttonPosition = button.localPosition;
                buttonRotation = button.localRotation;
                // The text's rotation relative to the button. PlaceServiceButton uses it to turn
                // the button so its text faces the same way as the panel.
                buttonFaceRotation = Quaternion.Inverse(button.rotation) * ui.buttonText.transform.rotation;
                // Without the true argument only active renderers are collected, and these are the
                // ones measured when the button is placed.
                buttonRenderers = button.GetComponentsInChildren<Renderer>();
                // Every UI renderer outside the button subtree is hidden, and its state is
                // recorded first.
                foreach (var renderer in renderers)
                    if (!renderer.transform.IsChildOf(button))
                    {
                        originalRenderers[renderer] = renderer.enabled;
                        renderer.enabled = false;
                    }
            }
            // The bubble is anchored at the transport NPC, not at the UI, and is re-placed every
            // frame together with the button.
            dialogue.Show(Source, true);
            dialogue.PlaceServiceButton(button, buttonFaceRotation, buttonRenderers);
        }

        /// <summary>
        /// Can be called any number of times; after the first call the cleared state leaves nothing
        /// to undo.
        /// </summary>
        public void Restore()
        {
            Source = null;
            if (button)
            {
                button.localPosition = buttonPosition;
                button.localRotation = buttonRotation;
            }
            foreach (var renderer in originalRenderers)
                if (renderer.Key) renderer.Key.enabled = renderer.Value;
            originalRenderers.Clear();
            button = null;
            buttonRenderers = null;
            dialogue?.Hide();
            dialogue?.Dispose();
            dialogue = null;
        }

        private void OnDisable() => Restore();
    }
}
