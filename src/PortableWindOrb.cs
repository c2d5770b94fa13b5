/*
 * Turns a grabbable orb on a ship item into a wind control. While the orb is held, the global wind
 * points along the horizontal direction from its pivot toward the orb, and its strength grows with
 * the distance from the pivot up to 8 units. Going past that distance, or the owner being held or
 * moved to layer 5 or 26, drops the orb. Dropping hands the last wind to WindHold. A GoPointer
 * postfix lets the pointer pick the orb even when the ray first hits other colliders of the same
 * totem.
 */
using UnityEngine;
using HarmonyLib;

namespace WindTotem
{
    public sealed class PortableWindOrb : PickupableItem
    {
        /// <summary>
        /// Both the drop threshold and the divisor for strength, particles, volume and pitch. At a
        /// distance of 4, every one of those is at its halfway point.
        /// </summary>
        private const float MaxCarryDistance = 8f;
        private ShipItem owner;
        private Transform pivot;
        private Vector3 homePosition;
        private Quaternion homeRotation;
        private ParticleSystem particles;
        private AudioSource orbAudio;
        private Collider orbCollider;
        private bool effectsPlaying;
        internal Collider PointerCollider => orbCollider;
        /// <summary>
        /// Read by OrbPointerPriority before it redirects the pointer onto the orb.
        /// </summary>
        internal bool CanPoint => owner && !owner.held && !held && orbCollider && orbCollider.enabled &&
            gameObject.activeInHierarchy && !unclickable && owner.gameObject.layer != 5 &&
            owner.gameObject.layer != 26 && !GameState.currentlyLoading && !GameState.sleeping &&
            !GameState.recovering;

        private void Awake()
        {
            owner = GetComponentInParent<ShipItem>();
            // The pivot and home pose are taken from the original parent before the orb is
            // reparented, so the orb can later return to pivot.TransformPoint(homePosition).
            pivot = transform.parent;
            homePosition = transform.localPosition;
            homeRotation = transform.localRotation;
            particles = GetComponentInChildren<ParticleSystem>(true);
            orbAudio = GetComponent<AudioSource>();
            orbCollider = GetComponent<Collider>();
            lookText = "";
            description = "";
            holdDistance = 1.15f;
            // Reparenting to the owner while keeping the world pose means dragging the orb no
            // longer moves the pivot itself.
            transform.SetParent(owner.transform, true);
            StopEffects();
        }

        public override void OnDrop()
        {
            StopEffects();
            // WindHold ignores this if another orb commanded the wind last.
            WindHold.Release(this);
        }

        public override void ExtraLateUpdate()
        {
            if (!owner || !pivot) return;
            bool notAiming = owner.gameObject.layer == 5 || owner.gameObject.layer == 26;
            bool active = !owner.held && !notAiming && !GameState.currentlyLoading &&
                !GameState.sleeping && !GameState.recovering;
            // The collider is switched off while inactive, so the orb cannot be pointed at or
            // grabbed.
            orbCollider.enabled = active;
            if (held && (!active || Vector3.Distance(transform.position, pivot.position) > MaxCarryDistance))
            {
                // OnDrop runs first so WindHold starts its hold before the holder lets go.
                OnDrop();
                held.DropItem();
            }

            if (held && Wind.instance)
            {
                var distance = Vector3.Distance(transform.position, pivot.position);
                var toOrb = transform.position - pivot.position;
                toOrb.y = 0f;
                // A zero horizontal vector, with the orb straight above the pivot, would give no
                // valid LookRotation, so the pivot only turns when there is an offset. It eases
                // toward the orb at a rate of 2 per second.
                if (toOrb.sqrMagnitude > 0.000001f)
                    pivot.rotation = Quaternion.Slerp(
                        pivot.rotation, Quaternion.LookRotation(toOrb, Vector3.up), Time.deltaTime * 2f);
                // The push follows the pivot's flattened forward direction, so it lags behind the
                // orb while the pivot is still turning.
                var push = Vector3.ProjectOnPlane(pivot.forward, Vector3.up).normalized;
                if (push.sqrMagnitude > 0.000001f)
                {
                    // A distance of 2 gives a strength 25% of the way from the wind's minimum to
                    // its maximum magnitude.
                    var magnitude = Mathf.Lerp(
                        Wind.instance.minimumMagnitude, Wind.instance.maximumMagnitude, distance / MaxCarryDistance);
                    // A new wind is commanded on every held frame, which keeps WindHold's
                    // countdown at zero.
                    WindHold.Command(this, push * magnitude);
                }

                var emission = particles.emission;
                emission.enabled = true;
                // A distance of 4 emits 80 particles per second. Start size runs from 0.032 to
                // 0.1.
                emission.rateOverTime = distance * 20f;
                var main = particles.main;
                main.startSize = Mathf.Lerp(0.08f, 0.25f, distance / MaxCarryDistance) * 0.4f;
                // Volume goes from 0 to 1 and pitch from 1.21 to 1.53 as the distance goes from 0
                // to 8.
                orbAudio.volume = distance / MaxCarryDistance;
                orbAudio.pitch = Mathf.Lerp(1.21f, 1.53f, distance / MaxCarryDistance);
                if (!orbAudio.isPlaying)
                {
                    orbAudio.enabled = true;
                    orbAudio.Play();
                }
                effectsPlaying = true;
            }
            else
            {
                if (effectsPlaying) StopEffects();
                // When not held, the orb drifts back to its home point at 5 × deltaTime per frame,
                // while its rotation snaps to the pivot's.
                transform.position = Vector3.Lerp(
                    transform.position, pivot.TransformPoint(homePosition), Time.deltaTime * 5f);
                transform.rotation = pivot.rotation * homeRotation;
                // The orb is on layer 0 while usable and takes the owner's layer otherwise.
                gameObject.layer = active ? 0 : owner.gameObject.layer;
            }
        }

        private void StopEffects()
        {
            if (particles) { var emission = particles.emission; emission.enabled = false; }
            if (orbAudio) { orbAudio.volume = 0f; orbAudio.Stop(); orbAudio.enabled = false; }
            effectsPlaying = false;
        }

        private void OnDisable()
        {
            // Disabling the orb while it is held drops it.
            if (held) held.DropItem();
            StopEffects();
        }
    }

    [HarmonyPatch(typeof(GoPointer), "DoRaycast")]
    internal static class OrbPointerPriority
    {
        private const float Reach = 1.8f;
        /// <summary>
        /// The same layer mask is used to check the orb's layer and for the obstruction raycast.
        /// </summary>
        private const int Mask = -604165;
        private static AccessTools.FieldRef<GoPointer, RaycastHit> hit;
        private static AccessTools.FieldRef<GoPointer, Ray> raycastRay;
        private static AccessTools.FieldRef<GoPointer, GoPointerButton> pointedAtButton;
        private static AccessTools.FieldRef<GoPointer, float> currentLookDistance;

        /// <summary>
        /// Harmony calls this before patching; returning false skips the patch. The check makes
        /// sure each private GoPointer field exists with the expected type before references to it
        /// are built.
        /// </summary>
        private static bool Prepare()
        {
            if (!HasField("hit", typeof(RaycastHit)) || !HasField("raycastRay", typeof(Ray)) ||
                !HasField("pointedAtButton", typeof(GoPointerButton)) ||
                !HasField("currentLookDistance", typeof(float)))
            {
                WindTotemPlugin.Error("GoPointer fields changed; the orb cannot be pointed at through the totem base.");
                return false;
            }
            hit = AccessTools.FieldRefAccess<GoPointer, RaycastHit>("hit");
            raycastRay = AccessTools.FieldRefAccess<GoPointer, Ray>("raycastRay");
            pointedAtButton = AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("pointedAtButton");
            currentLookDistance = AccessTools.FieldRefAccess<GoPointer, float>("currentLookDistance");
            return true;
        }

        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Postfix(GoPointer __instance)
        {
            if (__instance.type == GoPointer.PointerType.MENU_POINTER && GameState.inCursorMenu) return;
            if (__instance.debugEditorPointer || GameState.sleeping || GameState.inBed || BoatCamera.on) return;
            // Held by reference, so the assignment below overwrites the hit stored in the pointer.
            ref RaycastHit current = ref hit(__instance);
            if (!current.collider) return;
            var totem = FindTotem(current.collider);
            if (!totem) return;
            var orb = totem.GetComponentInChildren<PortableWindOrb>();
            // Does nothing when the orb cannot be pointed at or is already the thing hit.
            if (!orb || !orb.CanPoint || current.collider == orb.PointerCollider) return;
            if ((Mask & 1 << orb.gameObject.layer) == 0) return;

            var ray = raycastRay(__instance);
            // The orb's own collider must be hit by the same ray within 1.8 units.
            if (!orb.PointerCollider.Raycast(ray, out var orbHit, Reach)) return;
            // Do not steal a click from nearer loose stock geometry carrying the same interact layer.
            foreach (var obstruction in Physics.RaycastAll(ray, orbHit.distance, Mask))
                if (obstruction.collider != orb.PointerCollider && FindTotem(obstruction.collider) != totem)
                    return;
            // A button on the totem object itself that was being looked at is unlooked, so it does
            // not stay highlighted.
            var previousButton = pointedAtButton(__instance);
            if (previousButton && previousButton != orb &&
                previousButton.gameObject == totem.gameObject) previousButton.ForceUnlook();
            // Writes the orb into hit, button, look target, look distance and pointer position, so
            // the pointer behaves as if it had hit the orb directly.
            current = orbHit;
            pointedAtButton(__instance) = orb;
            orb.Look(__instance);
            currentLookDistance(__instance) = orbHit.distance;
            __instance.pointer.position = orbHit.point;
        }

        private static bool HasField(string name, System.Type type)
        {
            var field = AccessTools.Field(typeof(GoPointer), name);
            return field != null && field.FieldType == type;
        }

        /// <summary>
        /// Colliders may sit under an item rigidbody instead of under the totem, so the totem is
        /// also looked up through that rigidbody's ship item.
        /// </summary>
        private static PortableTotem FindTotem(Collider collider)
        {
            var totem = collider.GetComponentInParent<PortableTotem>();
            if (totem) return totem;
            var rigid = collider.GetComponentInParent<ItemRigidbody>();
            var item = rigid ? rigid.GetShipItem() : null;
            return item ? item.GetComponent<PortableTotem>() : null;
        }
    }
}
