/*
 * Checks what the plug-in does when the loader starts it. It must register the quest crate at
 * directory slot 608 and the totem at 609 and install the raycast patch. A missing asset bundle or
 * an occupied slot must stop setup without leaving partial changes.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace WindTotem.Tests
{
    public class StartTests
    {
        [Fact]
        public void LoaderStartBuildsTotemTemplateAndPatches()
        {
            Play.NewSession();
            var totem = PrefabsDirectory.instance.directory[609];
            var item = totem.GetComponent<ShipItem>();
            // The template name is the slot index followed by the display name; Play.Carry places
            // the player by this hold distance.
            Assert.Equal(("609 Wind Totem", "Wind Totem", 300000, 1.3f), (totem.name, item.name, item.value, item.holdDistance));
            Assert.Equal(609, totem.GetComponent<SaveablePrefab>().prefabIndex);
            Assert.NotNull(totem.GetComponent<PortableTotem>());
            Assert.NotNull(totem.transform.Find("Visuals/wind_totem_wind/wind_totem_target").GetComponent<PortableWindOrb>());
            var lightning = totem.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials)
                .Single(m => m && m.name == "Particle Storm Lightning");
            // The lightning material must use the shader found by this name at runtime.
            Assert.Equal(Shader.Find("Particles/Priority Alpha Blended"), lightning.shader);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.Name == "DoRaycast");
        }

        [Fact]
        public void StartWithoutBundleLogsFailureAndLeavesNoPatch()
        {
            // Play's static constructor started the plug-in once with the bundle moved aside; the
            // captured log must show the failure and that no Harmony patch was left behind.
            Assert.Contains("[Error: Wind Totem] Wind Totem initialization failed: System.InvalidOperationException: Cannot load",
                Play.StartWithoutBundle);
            Assert.Contains("patched=False", Play.StartWithoutBundle);
        }

        [Fact]
        public void DirectoryStartRegistersQuestCrateAndTotem()
        {
            Play.NewSession();
            var crate = PrefabsDirectory.instance.directory[608];
            Assert.Equal("608 WindTotemQuest", crate.name);
            // The crate template is untagged, keeps instance id 0 and has no Good component.
            Assert.Equal(("Untagged", 608, 0), (crate.tag, crate.GetComponent<SaveablePrefab>().prefabIndex,
                crate.GetComponent<SaveablePrefab>().instanceId));
            Assert.Null(crate.GetComponent<Good>());
            Assert.NotNull(crate.GetComponent<BoxCollider>());
            Assert.True(WindTotemPlugin.Ready);
        }

        [Fact]
        public void OccupiedSlotRefusesBoth()
        {
            // Another object already sits in slot 609. One frame after the scene loads, the start
            // must leave 608 empty, leave 609 untouched and not report ready.
            GameScene.Load();
            var directory = Play.Find<PrefabsDirectory>();
            var other = new GameObject("another mod's item");
            directory.directory = new GameObject[700];
            directory.directory[5] = Play.Find<ShipItem>(i => i.name == "tea").gameObject;
            directory.directory[609] = other;
            Engine.Frame();
            Assert.Null(directory.directory[608]);
            Assert.Equal(other, directory.directory[609]);
            Assert.False(WindTotemPlugin.Ready);
        }
    }
}
