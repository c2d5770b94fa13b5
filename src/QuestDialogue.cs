/*
 * Builds quest speech bubbles by cloning, once, the speech UI of a tavern rumors NPC with its
 * scripts removed, and by recording paths to its text and button. Create makes an inactive copy
 * under a parent, wraps the text, stretches the background to fit and disables its colliders,
 * adding an Accept button only when a callback is given. Show places the panel beside an anchor,
 * facing the same way as the player, and activates it. Capture runs from TavernRumorsDude.Awake,
 * and Create falls back to searching loaded instances.
 */
using UnityEngine;
using System.Collections.Generic;

namespace WindTotem
{
    internal sealed class QuestDialogue
    {
        private static GameObject template;
        private static string textPath;
        private static string buttonPath;
        private readonly GameObject panel;
        private readonly Transform bubble;

        private QuestDialogue(GameObject panel, Transform bubble)
        {
            this.panel = panel;
            this.bubble = bubble;
        }

        internal static void Capture(TavernRumorsDude source)
        {
            // Only the first complete capture is kept, and any missing part skips the capture.
            if (template || !source || !source.speechUI || !source.text || !source.drinkButton) return;
            // Paths are taken from the source before cloning. Instantiate keeps the hierarchy's
            // names, so the same paths resolve in the template, and Path throws if an element lies
            // outside the speech UI.
            textPath = Path(source.speechUI.transform, source.text.transform);
            buttonPath = Path(source.speechUI.transform, source.drinkButton.transform);
            template = UnityEngine.Object.Instantiate(source.speechUI);
            template.name = "Wind Totem dialogue template";
            template.SetActive(false);
            template.transform.SetParent(null, false);
            template.transform.localScale = Vector3.one;
            // Removing every behaviour leaves the clone as plain visuals, with none of the
            // source's logic.
            foreach (var script in template.GetComponentsInChildren<MonoBehaviour>(true))
                UnityEngine.Object.DestroyImmediate(script);
            if (Application.isPlaying) UnityEngine.Object.DontDestroyOnLoad(template);
        }

        internal static QuestDialogue Create(Transform parent, string content, System.Action accept)
        {
            if (!template)
                foreach (var source in Resources.FindObjectsOfTypeAll<TavernRumorsDude>())
                {
                    // Skips objects that are not in a valid scene, such as loaded assets.
                    if (!source.gameObject.scene.IsValid()) continue;
                    Capture(source);
                    if (template) break;
                }
            if (!template) return null;

            var instance = UnityEngine.Object.Instantiate(template, parent, false);
            instance.name = "Wind Totem quest dialogue";
            instance.transform.localPosition = Vector3.zero;
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one;

            var text = instance.transform.Find(textPath).GetComponent<TextMesh>();
            var textScale = text.transform.parent;
            var background = textScale.Find("gfx");
            var button = instance.transform.Find(buttonPath);
            // Activated while it is measured and laid out, then deactivated again before it is
            // returned.
            instance.SetActive(true);
            button.gameObject.SetActive(false);
            var originalSize = text.GetComponent<Renderer>().bounds.size;
            var backgroundSize = background.GetComponent<Renderer>().bounds.size;
            var wrapped = Wrap(content, 40);
            // Requests the glyphs before the text is set, so the measured bounds include them.
            text.font.RequestCharactersInTexture(wrapped, text.fontSize, text.fontStyle);
            text.text = wrapped;
            var textSize = text.GetComponent<Renderer>().bounds.size;
            var localScale = background.localScale;
            // Width is scaled by the text's growth relative to the background, with a floor of
            // 0.35. A background 1.0 wide with text going from 0.6 to 1.2 gives (1 + 1.2 − 0.6) /
            // 1 = 1.6. Height has a floor of 1, so it never shrinks.
            localScale.x *= Mathf.Max(0.35f,
                (backgroundSize.x + textSize.x - originalSize.x) / Mathf.Max(0.001f, backgroundSize.x));
            localScale.y *= Mathf.Max(1f,
                (backgroundSize.y + textSize.y - originalSize.y) / Mathf.Max(0.001f, backgroundSize.y));
            background.localScale = localScale;
            foreach (var collider in instance.GetComponentsInChildren<Collider>(true))
                collider.enabled = false;
            if (accept != null)
            {
                button.gameObject.SetActive(true);
                button.GetComponentInChildren<TextMesh>(true).text = "Accept";
                var collider = button.GetComponentInChildren<Collider>(true);
                collider.enabled = true;
                collider.gameObject.layer = 0;
                collider.gameObject.AddComponent<QuestAcceptButton>().Accepted = accept;
                var position = button.localPosition;
                // Places the button below the background's bottom edge, with a 0.08 gap between it
                // and the button's own half height.
                position.y = textScale.localPosition.y
                    - background.GetComponent<Renderer>().bounds.size.y * 0.5f
                    - collider.GetComponent<Renderer>().bounds.size.y * 0.5f - 0.08f;
                button.localPosition = position;
            }
            instance.SetActive(false);
            return new QuestDialogue(instance, textScale);
        }

        internal void Show(Transform anchor, bool giver)
        {
            if (!panel || !Refs.observerMirror) return;
            var player = Refs.observerMirror.transform;
            // A horizontal unit vector from the anchor toward the player; the panel sits 0.75
            // along it.
            var awayFromNpc = Vector3.ProjectOnPlane(player.position - anchor.position, Vector3.up).normalized;
            // For a non-giver with the anchor at y 0 and the player at y 1.7, the height is
            // max(0.8, 2.2) + 0.3 = 2.5. A giver's bubble always sits 1.2 above the player.
            var targetHeight = giver ? player.position.y + 1.2f
                : Mathf.Max(anchor.position.y + 0.8f, player.position.y + 0.5f) + 0.3f;
            var position = anchor.position + awayFromNpc * 0.75f;
            // Subtracts the bubble's local offset so the bubble, not the panel root, lands at the
            // target height.
            position.y = targetHeight - bubble.localPosition.y;
            panel.transform.SetPositionAndRotation(position, player.rotation);
            panel.SetActive(true);
        }

        internal void Hide() { if (panel) panel.SetActive(false); }

        internal void PlaceServiceButton(Transform button, Quaternion faceRotation, Renderer[] renderers)
        {
            // The tray is the bubble background's world bounds.
            var tray = bubble.Find("gfx").GetComponent<Renderer>().bounds;
            button.rotation = panel.transform.rotation * Quaternion.Inverse(faceRotation);
            // With no renderers the button is only rotated, not moved.
            if (renderers.Length == 0) return;
            var actual = renderers[0].bounds;
            foreach (var renderer in renderers) actual.Encapsulate(renderer.bounds);
            // Centres the combined bounds of the button's renderers on the tray horizontally, with
            // their top 0.08 below the tray's bottom.
            button.position += new Vector3(
                tray.center.x - actual.center.x,
                tray.min.y - 0.08f - actual.max.y,
                tray.center.z - actual.center.z);
        }

        internal void Dispose() { if (panel) UnityEngine.Object.Destroy(panel); }

        /// <summary>
        /// Builds a slash-separated path from just below root down to child, in the format
        /// Transform.Find accepts.
        /// </summary>
        private static string Path(Transform root, Transform child)
        {
            var names = new List<string>();
            while (child && child != root)
            {
                names.Add(child.name);
                child = child.parent;
            }
            if (child != root) throw new System.InvalidOperationException("Dialogue element is outside speech UI.");
            names.Reverse();
            return string.Join("/", names);
        }

        /// <summary>
        /// Recursively breaks at the last space at or before index width, or at width itself when
        /// there is none past index 0. The space is carried to the next line and trimmed there.
        /// </summary>
        private static string Wrap(string value, int width)
        {
            value = value.TrimStart();
            if (value.Length <= width) return value;
            var split = value.LastIndexOf(' ', width);
            if (split < 1) split = width;
            return value.Substring(0, split) + "\n" + Wrap(value.Substring(split), width);
        }
    }

    public sealed class QuestAcceptButton : GoPointerButton
    {
        public System.Action Accepted;
        public override void OnActivate() => Accepted?.Invoke();
    }

    [HarmonyLib.HarmonyPatch(typeof(TavernRumorsDude), "Awake")]
    internal static class QuestDialogueCapture
    { private static void Postfix(TavernRumorsDude __instance) => QuestDialogue.Capture(__instance); }
}
