/*
 * Exercises a spawned totem and its orb: registration after loading, wind direction and strength
 * set by how far the orb is carried, the hold that keeps the base wind after release, how that
 * hold ends, and how the pointer picks the orb through the base. Totems come from SpawnAndCommit
 * with a callback that accepts every id, and the player moves through Play's helpers.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WindTotem.Tests
{
    public class TotemTests
    {
        private static readonly Vector3 East = new Vector3(1f, 0f, 0f);

        private static PortableWindOrb SpawnTotem(Vector3 at)
        {
            // The 0.2 seconds let the new totem start before its orb is looked up.
            var totem = QuestItems.SpawnAndCommit(WindTotemPlugin.PrefabIndex, at, id => true);
            Engine.Run(0.2f);
            return totem.GetComponentInChildren<PortableWindOrb>();
        }

        /// <summary>
        /// Stands in front of the totem's base with the orb behind it, and looks along +z.
        /// </summary>
        private static void FaceBase(PortableWindOrb orb)
        {
            Play.Player.rotation = Quaternion.identity;
            // From this offset, looking along +z, the pointer hits the orb through the base, as
            // the last test asserts.
            Play.Stand(orb.GetComponentInParent<ShipItem>().transform.position + new Vector3(0f, 1f, -1.3f));
        }

        /// <summary>
        /// Picks the orb up through the base and carries it to a distance east of its pivot.
        /// </summary>
        private static Transform CarryEast(PortableWindOrb orb, float distance)
        {
            FaceBase(orb);
            Play.Press();
            var pivot = orb.transform.parent.Find("Visuals/wind_totem_wind");
            Play.Player.rotation = Quaternion.LookRotation(East);
            // The orb is held hold distance ahead of the player, so standing distance minus hold
            // distance east of the pivot puts the orb exactly distance east of it.
            Play.Stand(pivot.position + East * (distance - orb.holdDistance));
            return pivot;
        }

        [Fact]
        public void LoadedTotemRegistersAfterTheStartAndFillsLod0()
        {
            Play.NewSession();
            // After loading, the totem registers with the save manager and fills LOD 0 only after
            // a delay. At 0.5 seconds both are still empty; by 1.5 seconds the only registered
            // prefab has the old id, and LOD 0 holds every renderer, each with shaded materials.
            int id = SpawnTotem(new Vector3(50f, 0f, 50f)).GetComponentInParent<SaveablePrefab>().instanceId;
            SaveLoadManager.instance.SaveGame();
            Play.NewSession();
            SaveLoadManager.instance.LoadGame();
            var totem = Play.Find<PortableTotem>(t => t.gameObject.activeInHierarchy);
            var lod = totem.GetComponent<LODGroup>();
            Engine.Run(0.5f);
            Assert.Empty(SaveLoadManager.instance.currentPrefabs);
            Assert.Empty(lod.GetLODs()[0].renderers);
            Engine.Run(1f);
            Assert.Equal(id, SaveLoadManager.instance.currentPrefabs.Single().instanceId);
            var renderers = totem.GetComponentsInChildren<Renderer>(true);
            Assert.Equal(renderers, lod.GetLODs()[0].renderers);
            Assert.All(renderers.SelectMany(r => r.sharedMaterials), m => Assert.True(m && m.shader));
        }

        [Fact]
        public void CarriedOrbTurnsTheWindByDistanceAndDropsPastEight()
        {
            Play.NewSession();
            var orb = SpawnTotem(new Vector3(50f, 0f, 50f));
            var pivot = CarryEast(orb, 4f);
            Engine.Run(3f);
            Assert.True(orb.held);
            Assert.True(Vector3.Distance(East, pivot.forward) < 0.01f);
            // At distance 4 the pivot faces east and the base wind is 10 east, with emission 80
            // and volume 0.5.
            Assert.True(Vector3.Distance(East * 10f, Wind.currentBaseWind) < 0.1f);
            Assert.Equal(80f, orb.GetComponent<ParticleSystem>().emission.rateOverTime.constant, 1);
            var sound = orb.GetComponent<AudioSource>();
            Assert.True(sound.isPlaying);
            Assert.Equal(0.5f, sound.volume, 2);

            // At 8.5, past the 8 limit, the orb drops and starts the hold, with sound and emission
            // stopped. Within 2 seconds it returns to 0.8 along the pivot's forward axis.
            Play.Stand(pivot.position + East * (8.5f - orb.holdDistance));
            Assert.False(orb.held);
            Assert.True(WindHold.Active);
            Assert.False(sound.isPlaying || orb.GetComponent<ParticleSystem>().emission.enabled);
            Engine.Run(2f);
            Assert.True(Vector3.Distance(pivot.TransformPoint(new Vector3(0f, 0f, 0.8f)), orb.transform.position) < 0.01f);
        }

        [Fact]
        public void ReleasedOrbHoldsTheBaseWindForSixtyUnpausedSeconds()
        {
            Play.NewSession();
            var orb = SpawnTotem(new Vector3(50f, 0f, 50f));
            CarryEast(orb, 4f);
            // The press releases the orb. The 5 seconds at time scale 0 don't count, so the hold
            // survives to 64 seconds and ends within the next 1.5, at about 60 unpaused seconds.
            // The base wind is unchanged at the end and drifts afterwards.
            Play.Press();
            var commanded = Wind.currentBaseWind;
            Engine.Run(59f);
            Assert.Equal(commanded, Wind.currentBaseWind);
            Time.timeScale = 0f;
            Engine.Run(5f);
            Time.timeScale = 1f;
            Assert.True(WindHold.Active);
            Engine.Run(1.5f);
            Assert.False(WindHold.Active);
            Assert.Equal(commanded, Wind.currentBaseWind);
            Engine.Run(5f);
            Assert.NotEqual(commanded, Wind.currentBaseWind);
        }

        [Fact]
        public void HoldStartsOnlyFromTheCommandingOrbAwakeAndEndsOnLoadOrNewSession()
        {
            Play.NewSession();
            var orb = SpawnTotem(new Vector3(50f, 0f, 50f));
            var other = SpawnTotem(new Vector3(60f, 0f, 50f));
            WindHold.Command(orb, East);
            // A release from an orb that did not command is ignored; a wind load or a scene load
            // ends an active hold.
            WindHold.Release(other);
            Assert.False(WindHold.Active);
            WindHold.Release(orb);
            Assert.True(WindHold.Active);
            Wind.instance.LoadWind(Vector3.zero);
            Assert.False(WindHold.Active);
            WindHold.Command(orb, East);
            WindHold.Release(orb);
            GameScene.Load();
            Assert.False(WindHold.Active);

            Play.NewSession();
            orb = SpawnTotem(new Vector3(50f, 0f, 50f));
            CarryEast(orb, 4f);
            // Sleeping drops the carried orb without starting a hold.
            GameState.sleeping = true;
            Engine.Frame();
            Assert.False(orb.held);
            Assert.False(WindHold.Active);
        }

        [Fact]
        public void HoldExpiryForcesTheBaseOnceMoreAndKeepsTheCurrentWind()
        {
            Play.NewSession();
            var orb = SpawnTotem(new Vector3(50f, 0f, 50f));
            WindHold.Command(orb, East);
            WindHold.Release(orb);
            WindHold.Advance(59f, false);
            // Time advanced with true doesn't count toward expiry, so the hold ends on the 1
            // second after 59. Expiry sets the base wind to the commanded East once more and
            // leaves the current wind as set.
            WindHold.Advance(100f, true);
            Assert.True(WindHold.Active);
            Wind.currentWind = Vector3.up;
            Wind.currentBaseWind = Vector3.zero;
            WindHold.Advance(1f, false);
            Assert.False(WindHold.Active);
            Assert.Equal((East, Vector3.up), (Wind.currentBaseWind, Wind.currentWind));
        }

        [Fact]
        public void PointingThroughTheBaseSelectsTheOrbUnlessAnotherItemIsNearer()
        {
            Play.NewSession();
            var orb = SpawnTotem(new Vector3(50f, 0f, 50f));
            FaceBase(orb);
            var pointer = Play.Player.GetComponent<GoPointer>();
            // Private pointer fields are read by name; hit, pointed button, look distance and
            // pointer position must all come from the orb's collider through the base.
            var hit = AccessTools.FieldRefAccess<GoPointer, RaycastHit>("hit")(pointer);
            var pointed = AccessTools.FieldRefAccess<GoPointer, GoPointerButton>("pointedAtButton");
            Assert.Equal(orb.GetComponent<Collider>(), hit.collider);
            Assert.Equal(orb, pointed(pointer));
            Assert.Equal(hit.distance, AccessTools.FieldRefAccess<GoPointer, float>("currentLookDistance")(pointer));
            Assert.Equal(hit.point, pointer.pointer.position);

            // Once another item stands at the totem's base, the pointer selects the totem's
            // ShipItem instead of the orb.
            Object.Instantiate(PrefabsDirectory.instance.directory[5], new Vector3(50f, 1f, 50f), Quaternion.identity,
                FloatingOriginManager.instance.transform);
            Engine.Frame();
            Assert.Equal(orb.GetComponentInParent<ShipItem>(), pointed(pointer));
        }
    }
}
