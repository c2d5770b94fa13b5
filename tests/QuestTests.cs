/*
 * Drives whole quest runs through Play: each test starts a new session, walks the player between
 * giver, obelisk and return point, and reads back the bubbles, the record stored under Key and the
 * spawned items. The record text is version, stage, crate id and reward id, so "2|1|id|0" means
 * accepted and "2|3|crate|totem" means finished. The last two tests edit the save file by hand to
 * check how broken, contradicting and version 1 records load.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WindTotem.Tests
{
    public class QuestTests
    {
        /// <summary>
        /// The same key carries both version 1 and version 2 records, since the version is the
        /// record's first field.
        /// </summary>
        private const string Key = "BriviLin.WindTotem.Quest.v1";

        /// <summary>
        /// GetComponentsInChildren skips inactive objects, so this returns null once a bubble is
        /// hidden, which the tests use to check that bubbles close.
        /// </summary>
        private static string Bubble(Transform under) =>
            under.GetComponentsInChildren<TextMesh>().FirstOrDefault(t => t.transform.parent.name == "bubble")?.text;

        [Fact]
        public void IslandsGetGiverReturnAndDeliveryAreas()
        {
            Play.NewSession();
            var giver = Play.Giver;
            Assert.Equal("Modular NPC (1)", giver.Source.name);
            // With a trigger radius of 4, standing 2 units from the giver is inside it and 6 units
            // is outside, the distances used below.
            Assert.Equal(4f, giver.GetComponent<SphereCollider>().radius);
            var back = Play.Find<WindTotemQuestArea>(a => a.IsReturn);
            Assert.Equal(giver, back.Giver);
            Assert.True(Vector3.Distance(Play.ReturnPoint, back.transform.position) < 0.01f);
            Assert.Equal(Vector3.one * 3f, Play.Find<BoxCollider>(b => b.GetComponent<WindTotemQuestArea>()).size);
            Assert.Equal("building_arab_obelisk_small", Play.Obelisk.name);
        }

        [Fact]
        public void AcceptingSpawnsCrateAndReleasesItsPhysicsLater()
        {
            Play.NewSession();
            Play.Stand(Play.Giver.Source.position + new Vector3(0f, 0f, -2f));
            var text = Bubble(Play.Giver.transform);
            Assert.StartsWith("The monks at the Sanctuary", text);
            // Each wrapped line holds at most 40 characters, and the bubble background must be
            // wider than its text.
            Assert.All(text.Split('\n'), line => Assert.True(line.Length <= 40));
            var bubble = Play.Giver.GetComponentInChildren<TextMesh>().transform.parent;
            Assert.True(bubble.Find("gfx").GetComponent<Renderer>().bounds.size.x > bubble.Find("text").GetComponent<Renderer>().bounds.size.x);
            var crate = Play.AcceptQuest();
            var save = crate.GetComponent<SaveablePrefab>();
            Assert.Equal(1, QuestSave.Progress.Stage);
            // At stage 1 the record holds the new crate's instance id with reward 0, and the crate
            // is registered with the save manager so it gets saved.
            Assert.Equal("2|1|" + save.instanceId + "|0", GameState.modData[Key]);
            Assert.Contains(save, SaveLoadManager.instance.currentPrefabs);
            Assert.True(Vector3.Distance(Play.ReturnPoint, crate.transform.position) < 0.01f);
            var body = crate.itemRigidbodyC.GetBody();
            // For seven frames after accepting, the crate still has gravity off; on the eighth it
            // becomes a non-kinematic body with gravity.
            for (int step = 0; step < 7; step++) Engine.Frame();
            Assert.False(body.useGravity);
            Engine.Frame();
            Assert.True(body.useGravity && !body.isKinematic);
            Play.Stand(Play.Giver.Source.position + new Vector3(0f, 0f, -6f));
            Assert.Null(Bubble(Play.Giver.transform));
        }
    
        [Fact]
        public void DialogueWrapsAtLastSpaceOrCutsLongWords()
        {
            Play.NewSession();
            // The leading spaces are trimmed. The 45-x word has no space within 40 characters, so
            // it is cut at 40 and its last 5 x's start the second line; that line is 16 characters
            // and needs no further wrap.
            var dialogue = QuestDialogue.Create(Play.Player, "  " + new string('x', 45) + " tail of it", null);
            dialogue.Show(Play.Player, true);
            Assert.Equal(new string('x', 40) + "\nxxxxx tail of it", Bubble(Play.Player));
        }

        [Fact]
        public void RefusedCommitRemovesTheSpawnedItem()
        {
            Play.NewSession();
            // The commit callback refuses, so SpawnAndCommit throws and must leave neither a
            // registered prefab nor an active object with index 608.
            Assert.Throws<InvalidOperationException>(() => QuestItems.SpawnAndCommit(608, Vector3.zero, id => false));
            Assert.Empty(SaveLoadManager.instance.currentPrefabs);
            Assert.Null(Play.Find<SaveablePrefab>(s => s.gameObject.activeInHierarchy && s.prefabIndex == 608));
        }

        [Fact]
        public void HappyBayCluesShowOnlyAtStageOne()
        {
            Play.NewSession();
            var port = Play.Find<PortDude>().transform;
            var lee = Play.Find<CargoTransportDude>().transform;
            var ui = CargoCarrierUI.instance;
            // Before the quest, neither the port worker nor the cargo carrier shows a clue, and
            // the cargo UI keeps its background.
            Play.Stand(port.position + new Vector3(0f, 0f, -2f));
            Assert.Null(Bubble(port));
            Play.Stand(lee.position + new Vector3(0f, 0f, -1.5f));
            Assert.True(ui.background.gameObject.activeSelf && ui.background.enabled);
            Assert.Null(Bubble(ui.transform));

            // After accepting, both clues appear. At the cargo UI the background hides and the
            // button moves below the bubble tray; walking 6 units away restores the background and
            // puts the button back at local y -0.6, inactive.
            Play.AcceptQuest();
            Play.Stand(port.position + new Vector3(0f, 0f, -2f));
            Assert.StartsWith("No, I don", Bubble(port));
            Play.Stand(port.position + new Vector3(0f, 0f, -6f));
            Assert.Null(Bubble(port));
            Play.Stand(lee.position + new Vector3(0f, 0f, -3.5f));
            Assert.StartsWith("Oh, yes", Bubble(ui.transform));
            Assert.False(ui.background.enabled);
            var tray = ui.GetComponentsInChildren<Renderer>().Single(r => r.name == "gfx").bounds;
            Assert.True(ui.button.GetComponentInChildren<Renderer>().bounds.max.y < tray.min.y);
            Play.Stand(lee.position + new Vector3(0f, 0f, -6f));
            Assert.True(ui.background.enabled);
            Assert.Equal(new Vector3(0f, -0.6f, 0f), ui.button.transform.localPosition);
            Assert.False(ui.button.gameObject.activeSelf);
            Assert.Null(Bubble(ui.transform));
        }

        [Fact]
        public void CrateCarriedToTheObeliskGivesStageTwo()
        {
            Play.NewSession();
            var crate = Play.AcceptQuest();
            // Reaching the obelisk moves the record to stage 2 with the same crate id and opens
            // the obelisk area's bubble.
            Play.Carry(crate, Play.Obelisk.position);
            Assert.Equal("2|2|" + crate.GetComponent<SaveablePrefab>().instanceId + "|0", GameState.modData[Key]);
            Assert.StartsWith("Your fellow sailor", Bubble(Play.Find<WindTotemQuestArea>(a => a.Source == Play.Obelisk).transform));
        }

        [Fact]
        public void CrateBroughtBackBecomesTheTotem()
        {
            Play.NewSession();
            var crate = Play.AcceptQuest();
            int crateId = crate.GetComponent<SaveablePrefab>().instanceId;
            Play.Carry(crate, Play.Obelisk.position);
            // Back at the return point the crate is destroyed, so it compares false, and a totem
            // spawns there; its instance id becomes the record's fourth field.
            Play.Carry(crate, Play.ReturnPoint);
            Assert.False(crate);
            var totem = Play.Find<PortableTotem>(t => t.gameObject.activeInHierarchy);
            Assert.True(Vector3.Distance(Play.ReturnPoint, totem.transform.position) < 0.01f);
            Assert.Equal("2|3|" + crateId + "|" + totem.GetComponent<SaveablePrefab>().instanceId, GameState.modData[Key]);
            Assert.StartsWith("Oh… then I suppose", Bubble(Play.Giver.transform));
        }

        [Fact]
        public void ProgressSurvivesSaveAndLoad()
        {
            Play.NewSession();
            var crate = Play.AcceptQuest();
            Play.Carry(crate, Play.Obelisk.position);
            Play.Carry(crate, Play.ReturnPoint);
            // The new session resets the stage to 0, so only the load can restore the finished
            // record, the flag -5 in quest slot 1 and the totem with the saved reward id.
            string progress = GameState.modData[Key];
            SaveLoadManager.instance.SaveGame();
            Play.NewSession();
            Assert.Equal(0, QuestSave.Progress.Stage);
            SaveLoadManager.instance.LoadGame();
            Assert.Equal(progress, QuestSave.Progress.Encode());
            Assert.Equal(-5, Quests.instance.currentQuests[1]);
            Assert.NotNull(Play.Find<PortableTotem>(t => t.gameObject.activeInHierarchy &&
                t.GetComponent<SaveablePrefab>().instanceId == QuestSave.Progress.RewardId));
        }

        [Fact]
        public void BrokenOrContradictingSaveDisablesQuestAndVersion1Migrates()
        {
            Play.NewSession();
            int crateId = Play.AcceptQuest().GetComponent<SaveablePrefab>().instanceId;
            SaveLoadManager.instance.SaveGame();
            string path = SaveLoadManager.instance.savePath, text = File.ReadAllText(path);
            // The first edit breaks the crate id field; the second sets flag -5 while the record
            // is only at stage 1. Either edit must mark the quest invalid, and saving again must
            // write the mod line as it was loaded.
            foreach (var edit in new[] { text.Replace("\t2|1|", "\t2|1|x"), text.Replace("quests 0,-1", "quests 0,-5") })
            {
                File.WriteAllText(path, edit);
                Play.NewSession();
                SaveLoadManager.instance.LoadGame();
                Assert.False(QuestSave.Valid);
                SaveLoadManager.instance.SaveGame();
                Assert.Equal(edit.Split('\n').Single(l => l.StartsWith("mod ")), File.ReadAllLines(path).Single(l => l.StartsWith("mod ")));
            }
            // A version 1 record at stage 2 with reward 9, paired with flag -5, loads and migrates
            // to version 2 stage 3, keeping both ids.
            File.WriteAllText(path, text.Replace("\t2|1|" + crateId + "|0", "\t1|2|" + crateId + "|9").Replace("quests 0,-1", "quests 0,-5"));
            Play.NewSession();
            SaveLoadManager.instance.LoadGame();
            Assert.Equal("2|3|" + crateId + "|9", QuestSave.Progress.Encode());
        }
    }
}
