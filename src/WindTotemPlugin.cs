/*
 * Adds a portable wind totem item and a three-stage crate delivery quest through a BepInEx plugin.
 * At startup the plugin loads the totem model from an asset bundle, makes it a saveable ship item
 * and applies Harmony patches. One patch puts that totem and a quest crate, cloned from directory
 * entry 5, into the prefab directory. Other patches install trigger areas on two islands, and
 * their WindTotemQuestArea components show dialogue, spawn the crate, record the visit and swap
 * the returned crate for the totem. QuestProgress holds the stage and item ids, while QuestSave
 * stores them as a versioned string in mod data, mirrors the stage into vanilla quest slot 1, and
 * is reset and reloaded by save/load patches.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace WindTotem;

[BepInPlugin("BriviLin.WindTotem", "Wind Totem", "1.0.6")]
public sealed class WindTotemPlugin : BaseUnityPlugin
{
    /// <summary>
    /// These indices serve both as prefab directory slots and as SaveablePrefab.prefabIndex values,
    /// so saved items reload through the same slots: 608 is the quest crate and 609 the totem.
    /// </summary>
    internal const int PrefabIndex = 609;
    internal const int QuestPrefabIndex = 608;
    /// <summary>
    /// Set in Awake; Log, Error and the patch classes reach the plugin through it, so they need
    /// Awake to have run first.
    /// </summary>
    private static WindTotemPlugin instance;
    private AssetBundle bundle;
    private Harmony patches;
    private GameObject prefab;
    /// <summary>
    /// An inactive, DontDestroyOnLoad parent for both templates, so the templates survive scene
    /// loads while their components stay dormant.
    /// </summary>
    private GameObject templateHolder;
    private GameObject questPrefab;

    internal static void Log(string text) { instance.Logger.LogInfo(text); }
    internal static void Error(string text) { instance.Logger.LogError(text); }
    /// <summary>
    /// True only when both templates exist and the directory holds exactly these objects in slots
    /// 608 and 609. Quest areas require it, so the quest stays inert if registration was refused or
    /// failed.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            return instance && instance.prefab && instance.questPrefab && PrefabsDirectory.instance &&
                PrefabsDirectory.instance.directory.Length > PrefabIndex &&
                PrefabsDirectory.instance.directory[PrefabIndex] == instance.prefab &&
                PrefabsDirectory.instance.directory[QuestPrefabIndex] == instance.questPrefab;
        }
    }

    /// <summary>
    /// Any exception rolls back the patches, destroys the templates and nulls prefab, so
    /// RegisterPrefab returns early and Ready stays false.
    /// </summary>
    private void Awake()
    {
        instance = this;
        try
        {
            // The bundle is read from the folder that holds the plugin assembly.
            string bundlePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Info.Location), "windtotem_assets");
            bundle = AssetBundle.LoadFromFile(bundlePath);
            if (!bundle) throw new InvalidOperationException("Cannot load " + bundlePath);
            GameObject visual = bundle.LoadAsset<GameObject>("Assets/Generated/WindTotem.prefab");
            if (!visual) throw new InvalidOperationException("Wind Totem visual prefab is missing.");

            // The holder is deactivated before any template is parented to it, so the templates
            // never become active in the hierarchy.
            templateHolder = new GameObject("Wind Totem prefab storage");
            templateHolder.SetActive(false);
            DontDestroyOnLoad(templateHolder);
            prefab = UnityEngine.Object.Instantiate(visual, templateHolder.transform);
            prefab.name = "609 Wind Totem";

            // Everything added to this template is copied into each spawned totem, because
            // SpawnAndCommit instantiates the directory entry.
            ShipItem item = prefab.AddComponent<ShipItem>();
            item.name = "Wind Totem";
            item.description = "";
            item.big = true;
            item.mass = 3f;
            item.value = 300000;
            item.sold = true;
            item.health = 100f;
            item.holdDistance = 1.3f;
            item.floaterHeight = 0.2f;
            item.inventoryScale = 1f;

            SaveablePrefab save = prefab.AddComponent<SaveablePrefab>();
            save.prefabIndex = PrefabIndex;
            save.SetParentObject(-1);
            prefab.AddComponent<PortableTotem>();
            prefab.AddComponent<ItemOutlineSanitizer>();

            // The orb child must exist at this exact path; if it is absent the exception aborts
            // the whole initialization.
            Transform target = prefab.transform.Find("Visuals/wind_totem_wind/wind_totem_target");
            if (!target) throw new InvalidOperationException("Wind Totem orb is missing.");
            target.gameObject.AddComponent<PortableWindOrb>();
            target.gameObject.AddComponent<ItemOutlineSanitizer>();

            // Each material's shader is looked up again by name, and one named material is
            // switched to a particle shader. When Shader.Find returns null the shader is left as
            // loaded. sharedMaterials edits the material assets, so every instance is affected.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material && material.shader)
                    {
                        Shader replacement = Shader.Find(material.name == "Particle Storm Lightning" ?
                            "Particles/Priority Alpha Blended" : material.shader.name);
                        if (replacement) material.shader = replacement;
                    }
            // Patching comes after all the fallible setup, so a failure earlier in the method
            // leaves nothing patched, and the catch undoes a failure inside PatchAll.
            patches = new Harmony("BriviLin.WindTotem");
            patches.PatchAll(typeof(WindTotemPlugin).Assembly);
            Logger.LogInfo("Wind Totem 1.0.6 loaded; quest 608, totem 609; return quest and 60-second base wind hold active.");
        }
        catch (Exception exception)
        {
            Logger.LogError("Wind Totem initialization failed: " + exception);
            try { patches?.UnpatchAll(patches.Id); }
            catch (Exception cleanupException) { Logger.LogError("Patch rollback failed: " + cleanupException); }
            if (templateHolder) Destroy(templateHolder);
            prefab = null;
        }
    }

    [HarmonyPatch(typeof(PrefabsDirectory), "Start")]
    private static class RegisterPrefab
    {
        /// <summary>
        /// Runs before the directory's own Start, so the two slots are filled before Start uses the
        /// array.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(PrefabsDirectory __instance)
        {
            // Skips registration when initialization failed.
            if (!instance || !instance.prefab || __instance.directory == null) return;
            GameObject[] directory = __instance.directory;
            if (directory.Length <= PrefabIndex) Array.Resize(ref directory, PrefabIndex + 1);
            // A slot holding this plugin's own object passes the check, so a second Start is
            // harmless: the slots match and CreateQuestPrefab returns at once because questPrefab
            // already exists.
            if ((directory[PrefabIndex] && directory[PrefabIndex] != instance.prefab) ||
                (directory[QuestPrefabIndex] && directory[QuestPrefabIndex] != instance.questPrefab))
            {
                instance.Logger.LogError("Prefab 608 or 609 is occupied; Wind Totem registration refused.");
                return;
            }
            // The crate template is built before either slot is written, so a failure leaves the
            // directory untouched and Ready false.
            try { instance.CreateQuestPrefab(__instance); }
            catch (Exception exception)
            {
                instance.Logger.LogError(exception);
                if (instance.questPrefab) UnityEngine.Object.Destroy(instance.questPrefab);
                instance.questPrefab = null;
                return;
            }
            directory[PrefabIndex] = instance.prefab;
            directory[QuestPrefabIndex] = instance.questPrefab;
            __instance.directory = directory;
            instance.Logger.LogInfo("Registered WindTotemQuest 608 and Wind Totem 609.");
        }
    }

    /// <summary>
    /// Makes the crate template by cloning directory entry 5 under the inactive holder. It strips
    /// the Good component and clears the tag, and sets index 608 with zeroed ids so the template
    /// carries no instance identity.
    /// </summary>
    private void CreateQuestPrefab(PrefabsDirectory directory)
    {
        if (questPrefab) return;
        if (directory.directory.Length <= 5 || !directory.directory[5])
            throw new InvalidOperationException("Vanilla tea crate prefab 5 is unavailable.");
        questPrefab = UnityEngine.Object.Instantiate(directory.directory[5], templateHolder.transform);
        questPrefab.name = "608 WindTotemQuest";
        Good tea = questPrefab.GetComponent<Good>();
        // DestroyImmediate removes the component at once, not at frame end, so the template no
        // longer has it when it is next cloned.
        if (tea) UnityEngine.Object.DestroyImmediate(tea);
        questPrefab.tag = "Untagged";
        ShipItem item = questPrefab.GetComponent<ShipItem>();
        item.name = "WindTotemQuest";
        item.description = "";
        item.lookText = "";
        item.sold = true;
        item.nailed = false;
        item.value = 0;
        SaveablePrefab save = questPrefab.GetComponent<SaveablePrefab>();
        save.prefabIndex = QuestPrefabIndex;
        save.instanceId = 0;
        save.currentCrateId = 0;
        save.SetParentObject(-1);
        questPrefab.AddComponent<ItemOutlineSanitizer>();
    }
}

/// <summary>
/// Serves three roles according to its flags: the giver (IsGiver), the drop point on the other
/// island (neither flag), and the return area (IsReturn) that a giver creates at the crate spawn
/// spot. Its kinematic trigger body follows Source every physics step.
/// </summary>
public sealed class WindTotemQuestArea : MonoBehaviour
{
    public Transform Source;
    public bool IsGiver;
    public bool IsReturn;
    public WindTotemQuestArea Giver;
    /// <summary>
    /// An offset in Source's local space, used for the crate spawn, the reward spawn and the
    /// position of the return area.
    /// </summary>
    internal static readonly Vector3 CrateLocalPosition = new Vector3(-1.4f, 1.3f, -0.42f);
    /// <summary>
    /// Colliders tagged Player that are currently inside the trigger. Update prunes destroyed or
    /// inactive ones, and FixedUpdate clears the set when the trigger is off or a load is in
    /// progress.
    /// </summary>
    private readonly HashSet<Collider> players = new HashSet<Collider>();
    private QuestDialogue dialogue;
    private Rigidbody body;
    private Collider trigger;
    private bool accepting;
    private bool delivering;
    /// <summary>
    /// Starts at -1 so the first Update always treats the stage as changed.
    /// </summary>
    private int dialogueStage = -1;
    /// <summary>
    /// The earliest unscaled time for the next attempt to create the dialogue, 0.5 s apart.
    /// </summary>
    private float retry;
    private bool missingDialogueLogged;
    /// <summary>
    /// Latched true when a player enters and kept until the stage, distance or availability check
    /// fails. Deliver also sets it on the giver so the completion text appears at once.
    /// </summary>
    private bool offerOpen;
    private bool WithinOfferDistance
    {
        // 25 is 5 m squared, so the check avoids a square root; an observer 4 m away gives 16 and
        // passes.
        get { return Refs.observerMirror && Source && (Refs.observerMirror.transform.position - Source.position).sqrMagnitude <= 25f; }
    }
    private GameObject returnAreaObject;
    private float returnRetry;

    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        trigger = GetComponent<Collider>();
    }

    private void Start()
    {
        EnsureReturnArea();
    }

    /// <summary>
    /// Only givers create a return area, one at a time and at most one attempt every 5 s. On
    /// failure the partial object is destroyed and FixedUpdate tries again.
    /// </summary>
    private void EnsureReturnArea()
    {
        if (!IsGiver || returnAreaObject || Time.unscaledTime < returnRetry) return;
        returnRetry = Time.unscaledTime + 5f;
        GameObject area = new GameObject("Wind Totem return delivery");
        try
        {
            // The object stays inactive while components are added, so the new area's Awake and
            // Start run only after Source, IsReturn and Giver are set.
            area.SetActive(false);
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(area, gameObject.scene);
            // Layer 2 is Unity's built-in Ignore Raycast layer, so default raycasts pass through
            // the trigger.
            area.layer = 2;
            area.transform.position = Source.TransformPoint(CrateLocalPosition);
            Rigidbody physics = area.AddComponent<Rigidbody>();
            physics.isKinematic = true;
            physics.useGravity = false;
            SphereCollider collider = area.AddComponent<SphereCollider>();
            collider.radius = 2f;
            collider.isTrigger = true;
            WindTotemQuestArea delivery = area.AddComponent<WindTotemQuestArea>();
            delivery.Source = Source;
            delivery.IsReturn = true;
            delivery.Giver = this;
            area.SetActive(true);
            returnAreaObject = area;
        }
        catch (Exception exception)
        {
            area.SetActive(false);
            Destroy(area);
            WindTotemPlugin.Error("Return area setup failed; retrying: " + exception);
        }
    }

    /// <summary>
    /// An area whose anchor is destroyed removes itself. The trigger follows the anchor's active
    /// state, and a rotation held at identity keeps a box trigger aligned with the world axes.
    /// </summary>
    private void FixedUpdate()
    {
        if (!Source) { Destroy(gameObject); return; }
        if (IsGiver && !returnAreaObject) EnsureReturnArea();
        trigger.enabled = Source.gameObject.activeInHierarchy;
        // Clearing here stops entries left from before a load or deactivation from reopening the
        // offer.
        if (!trigger.enabled || GameState.currentlyLoading) players.Clear();
        body.position = IsReturn ? Source.TransformPoint(CrateLocalPosition) : Source.position;
        body.rotation = Quaternion.identity;
    }

    /// <summary>
    /// The common gate for dialogue, deliveries and acceptance. It also depends on QuestSave.Valid,
    /// so an invalid save makes every area inert.
    /// </summary>
    private bool Available
    {
        get
        {
            return Source && Source.gameObject.activeInHierarchy && WindTotemPlugin.Ready && QuestSave.Valid &&
                !GameState.currentlyLoading && !GameState.justStarted && !GameState.recovering && !GameState.sleeping;
        }
    }

    /// <summary>
    /// Return areas have no dialogue. When the stage changes, the dialogue is rebuilt so its text
    /// and accept callback fit the new stage.
    /// </summary>
    private void Update()
    {
        if (IsReturn) return;
        players.RemoveWhere(collider => !collider || !collider.gameObject.activeInHierarchy);
        int stage = QuestSave.Progress.Stage;
        if (dialogueStage != stage)
        {
            dialogue?.Dispose();
            dialogue = null;
            dialogueStage = stage;
            retry = 0f;
        }
        if (IsGiver)
        {
            // The giver's offer opens only at stage 0 or 3, within 5 m of the anchor, when a
            // player is inside its 4 m sphere.
            if (!Available || ((stage != 0 && stage != 3) || !WithinOfferDistance)) offerOpen = false;
            else if (players.Count > 0) offerOpen = true;
        }
        // The drop point shows its reminder only at stage 2, when the observer is within 6 m of
        // the anchor.
        bool visible = Available && (IsGiver ? offerOpen :
            stage == 2 && Refs.observerMirror && Vector3.Distance(Refs.observerMirror.transform.position, Source.position) < 6f);
        if (!visible) { dialogue?.Hide(); return; }
        if (dialogue == null && Time.unscaledTime >= retry)
        {
            retry = Time.unscaledTime + 0.5f;
            // Creation may return null until the dialogue template exists. In that case a new
            // attempt follows every 0.5 s, and the error below is logged only once.
            dialogue = QuestDialogue.Create(transform,
                IsGiver ? (stage == 3 ?
                    "Oh… then I suppose the priest from Neverdin has already seen to him. You sailed to the end of the Emerald sea just to help a stranger. That was kind of you. Keep the totem. I hope it serves you well." :
                    "The monks at the Sanctuary sent word of a recent vision: a dhow stranded far to the north, at the edge of the Emerald Sea. They asked me to send help to its unfortunate sailor. Please, take this crate to him. Its contents may yet be of use. Ask around Happy Bay harbour, someone there may know where he went.") :
                    "Your fellow sailor will no longer need this. You should bring this back to Dead Cove.",
                IsGiver && stage == 0 ? Accept : null);
            if (dialogue == null && !missingDialogueLogged)
            {
                missingDialogueLogged = true;
                WindTotemPlugin.Error("Quest trigger reached, but the vanilla dialogue template is not yet available; retrying.");
            }
        }
        dialogue?.Show(Source, IsGiver);
    }

    private void OnTriggerEnter(Collider other) { Observe(other); }
    private void OnTriggerStay(Collider other) { Observe(other); }
    private void OnTriggerExit(Collider other) { players.Remove(other); }

    /// <summary>
    /// Called from both Enter and Stay, so an item resting in the trigger is checked again every
    /// physics step. players.Add returns false for repeats, so the entry log fires once per entry.
    /// </summary>
    private void Observe(Collider other)
    {
        if (other.CompareTag("Player") && players.Add(other) && IsGiver)
            WindTotemPlugin.Log("Player entered Modular NPC (1) quest radius; ready=" + WindTotemPlugin.Ready +
                ", stage=" + QuestSave.Progress.Stage + ", loading=" + GameState.currentlyLoading);
        // The drop point only acts at stage 1 and the return area only at stage 2; givers never
        // take items.
        if (IsGiver || !Available || delivering || QuestSave.Progress.Stage != (IsReturn ? 2 : 1)) return;
        ShipItem item = other.GetComponentInParent<ShipItem>();
        // Falls back to ItemRigidbody when the collider belongs to the item's physics object and
        // not the item's own hierarchy.
        if (!item) { ItemRigidbody physics = other.GetComponentInParent<ItemRigidbody>(); if (physics) item = physics.GetShipItem(); }
        SaveablePrefab crate = item ? item.GetComponent<SaveablePrefab>() : null;
        // Only the exact crate recorded at acceptance counts; other copies of prefab 608 are
        // ignored.
        if (!crate || !QuestSave.Progress.Matches(crate.prefabIndex, crate.instanceId)) return;
        if (!IsReturn)
        {
            // Visit returns true only on the move from stage 1 to 2, so the store and log happen
            // once even though Stay keeps firing.
            if (QuestSave.Progress.Visit(crate.instanceId))
            {
                QuestSave.Store();
                WindTotemPlugin.Log("Rock of Despair visited; return crate " + crate.instanceId + " to Dead Cove.");
            }
            return;
        }
        // StartCoroutine runs Deliver up to its first yield straight away, so delivering is
        // already true before the next trigger callback.
        if (item.held) { item.OnDrop(); item.held.DropItem(); }
        StartCoroutine(Deliver(item, crate.instanceId));
    }

    /// <summary>
    /// Every condition is checked again because the accept callback can fire after the state
    /// changed; accepting blocks a nested call.
    /// </summary>
    private void Accept()
    {
        if (!Available || accepting || !offerOpen || !WithinOfferDistance || QuestSave.Progress.Stage != 0) return;
        accepting = true;
        try
        {
            // Accept(id) is committed only after the crate is registered, and a rejected
            // transition removes the crate, so the stage and the spawned item change together.
            ShipItem crate = QuestItems.SpawnAndCommit(WindTotemPlugin.QuestPrefabIndex,
                Source.TransformPoint(CrateLocalPosition), id => QuestSave.Progress.Accept(id));
            SaveablePrefab saved = crate.GetComponent<SaveablePrefab>();
            QuestSave.Store();
            dialogue?.Hide();
            StartCoroutine(QuestItems.ReleasePhysics(crate));
            WindTotemPlugin.Log("Quest accepted; crate instance " + saved.instanceId);
        }
        catch (Exception exception) { WindTotemPlugin.Error("Quest acceptance failed: " + exception); }
        finally { accepting = false; }
    }

    /// <summary>
    /// The reward is spawned and Complete is committed before the crate is destroyed, so a failure
    /// leaves the crate and stage 2 in place. Example: crate 41 and reward 57 give stage 3 with
    /// RewardId 57.
    /// </summary>
    private IEnumerator Deliver(ShipItem crate, int crateId)
    {
        delivering = true;
        ShipItem reward = null;
        try
        {
            reward = QuestItems.SpawnAndCommit(WindTotemPlugin.PrefabIndex,
                Source.TransformPoint(CrateLocalPosition), id => QuestSave.Progress.Complete(crateId, id));
            int rewardId = reward.GetComponent<SaveablePrefab>().instanceId;
            QuestSave.Store();
            crate.DestroyItem();
            if (Giver) Giver.offerOpen = true;
            WindTotemPlugin.Log("Quest completed; reward instance " + rewardId);
        }
        catch (Exception exception) { WindTotemPlugin.Error("Quest delivery failed: " + exception); }
        // C# forbids yield inside a try with a catch, so the physics release is placed here, and
        // it runs whenever a reward was spawned.
        if (reward) yield return QuestItems.ReleasePhysics(reward);
        delivering = false;
    }
}

/// <summary>
/// Stage 0 is not started, 1 crate taken, 2 visited and 3 completed. Accept, Visit and Complete
/// only move forward, and each returns false without changes when its preconditions fail.
/// </summary>
public sealed class QuestProgress
{
    public int Stage { get; private set; }
    public int CrateId { get; private set; }
    public int RewardId { get; private set; }

    /// <summary>
    /// Cross-checks mod data against vanilla quest slot 1. No data with slot 0 starts fresh, and no
    /// data with a nonzero slot throws. Slot -5, which SyncVanilla writes for stage 3, throws
    /// unless the decoded stage is 3.
    /// </summary>
    public static QuestProgress Reconcile(string data, int vanillaState)
    {
        if (data == null && vanillaState != 0) throw new FormatException(
            "Quest identity data is missing but a vanilla quest flag exists; quest disabled to prevent repeating it.");
        QuestProgress progress = data == null ? new QuestProgress() : Decode(data);
        if (vanillaState == -5 && progress.Stage != 3) throw new FormatException(
            "Quest completion records disagree; quest disabled to prevent another reward.");
        return progress;
    }

    public bool Accept(int crateId)
    {
        // Ids of 0 or below are refused because 0 marks an unset id.
        if (Stage != 0 || crateId <= 0) return false;
        CrateId = crateId; Stage = 1; return true;
    }

    public bool Matches(int prefab, int id)
    {
        return (Stage == 1 || Stage == 2) && prefab == WindTotemPlugin.QuestPrefabIndex && id == CrateId;
    }

    public bool Visit(int crateId)
    {
        if (Stage != 1 || !Matches(WindTotemPlugin.QuestPrefabIndex, crateId)) return false;
        Stage = 2; return true;
    }

    public bool Complete(int crateId, int rewardId)
    {
        if (Stage != 2 || !Matches(WindTotemPlugin.QuestPrefabIndex, crateId) || rewardId <= 0) return false;
        RewardId = rewardId; Stage = 3; return true;
    }

    /// <summary>
    /// Writes format 2 with invariant-culture numbers; stage 2 with crate 41 encodes as "2|2|41|0".
    /// </summary>
    public string Encode()
    {
        return string.Join("|", new[] { "2", Stage.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CrateId.ToString(System.Globalization.CultureInfo.InvariantCulture),
            RewardId.ToString(System.Globalization.CultureInfo.InvariantCulture) });
    }

    /// <summary>
    /// Accepts format 1, whose top stage is 2, and format 2, whose top stage is 3. Stage 0 needs
    /// both ids to be zero, stage 1 or higher needs a crate id, and the reward id is nonzero
    /// exactly at the top stage. So "2|1|0|0" throws, while "1|2|41|57" decodes to stage 3.
    /// </summary>
    public static QuestProgress Decode(string data)
    {
        string[] part = data.Split('|');
        int stage, crate, reward;
        if (part.Length != 4 || (part[0] != "1" && part[0] != "2") ||
            !int.TryParse(part[1], out stage) || !int.TryParse(part[2], out crate) ||
            !int.TryParse(part[3], out reward) || stage < 0 || stage > (part[0] == "1" ? 2 : 3) ||
            crate < 0 || reward < 0 || (stage == 0 && (crate != 0 || reward != 0)) ||
            (stage >= 1 && crate == 0) || (stage < (part[0] == "1" ? 2 : 3) && reward != 0) ||
            (stage == (part[0] == "1" ? 2 : 3) && reward == 0))
            throw new FormatException("Invalid Wind Totem quest state; quest disabled to protect saved progress.");
        return new QuestProgress { Stage = part[0] == "1" && stage == 2 ? 3 : stage, CrateId = crate, RewardId = reward };
    }
}

/// <summary>
/// A single static quest state. When Valid is false, Store and SyncVanilla do nothing and Available
/// fails, so unreadable saved progress is never overwritten.
/// </summary>
internal static class QuestSave
{
    internal const string Key = "BriviLin.WindTotem.Quest.v1";
    internal static QuestProgress Progress = new QuestProgress();
    internal static bool Valid = true;

    internal static void Reset() { Progress = new QuestProgress(); Valid = true; }
    /// <summary>
    /// Resets first, so a failure leaves fresh progress with Valid false. The vanilla value is slot
    /// 1 of currentQuests, or 0 when that slot is absent.
    /// </summary>
    internal static void Load()
    {
        Reset();
        try
        {
            string data = null;
            GameState.modData?.TryGetValue(Key, out data);
            int[] state = Quests.instance ? Quests.instance.currentQuests : null;
            Progress = QuestProgress.Reconcile(data, state != null && state.Length > 1 ? state[1] : 0);
            SyncVanilla();
        }
        catch (Exception exception) { Valid = false; WindTotemPlugin.Error(exception.Message); }
    }
    /// <summary>
    /// Called after each stage change and before mod data is saved.
    /// </summary>
    internal static void Store()
    {
        if (!Valid) return;
        if (GameState.modData == null) GameState.modData = new Dictionary<string, string>();
        GameState.modData[Key] = Progress.Encode();
        SyncVanilla();
    }

    /// <summary>
    /// Maps stage 3 to -5, 2 to -2, 1 to -1 and 0 to 0 in slot 1. Array.Resize makes a new array
    /// when needed, so the array is always written back.
    /// </summary>
    private static void SyncVanilla()
    {
        if (!Valid || !Quests.instance) return;
        int[] state = Quests.instance.currentQuests ?? new int[0];
        if (state.Length < 2) Array.Resize(ref state, 2);
        state[1] = Progress.Stage == 3 ? -5 : Progress.Stage == 2 ? -2 : Progress.Stage == 1 ? -1 : 0;
        Quests.instance.currentQuests = state;
    }
}

[HarmonyPatch(typeof(SaveLoadManager), "Awake")]
internal static class QuestNewSession
{
    private static void Prefix() { QuestSave.Reset(); }
}

/// <summary>
/// Drops the in-memory progress and the stored string before a game loads.
/// </summary>
[HarmonyPatch(typeof(SaveLoadManager), "LoadGame")]
internal static class QuestLoading
{
    private static void Prefix()
    {
        QuestSave.Reset();
        GameState.modData?.Remove(QuestSave.Key);
    }
}

[HarmonyPatch(typeof(SaveLoadManager), "LoadModData")]
internal static class QuestLoad
{
    /// <summary>
    /// Runs after mod data has been loaded, so Load can read the key from it.
    /// </summary>
    private static void Postfix() { QuestSave.Load(); }
}

[HarmonyPatch(typeof(SaveLoadManager), "SaveModData")]
internal static class QuestStore
{
    /// <summary>
    /// A prefix, so the encoded string is already in modData when SaveModData runs.
    /// </summary>
    private static void Prefix() { QuestSave.Store(); }
}

internal static class QuestItems
{
    /// <summary>
    /// Spawns under the FloatingOriginManager transform, registers the item, then hands its
    /// instance id to commit. A rejected commit or any exception unregisters, deactivates and
    /// destroys the object, then rethrows for the caller to log.
    /// </summary>
    internal static ShipItem SpawnAndCommit(int index, Vector3 position, Func<int, bool> commit)
    {
        GameObject instance = null;
        SaveablePrefab save = null;
        try
        {
            instance = UnityEngine.Object.Instantiate(PrefabsDirectory.instance.directory[index],
                position, Quaternion.identity, FloatingOriginManager.instance.transform);
            ShipItem item = instance.GetComponent<ShipItem>();
            save = instance.GetComponent<SaveablePrefab>();
            if (!item || !save) throw new InvalidOperationException("Quest prefab is missing item/save components.");
            item.sold = true; item.nailed = false;
            save.RegisterToSave();
            if (!commit(save.instanceId)) throw new InvalidOperationException("Quest transition rejected; removing uncommitted item.");
            return item;
        }
        catch
        {
            try { if (save && SaveLoadManager.instance) save.Unregister(); }
            finally { if (instance) { instance.SetActive(false); UnityEngine.Object.Destroy(instance); } }
            throw;
        }
    }

    /// <summary>
    /// Waits eight physics steps, then turns physics back on unless the item is gone, held, nailed
    /// or a load is in progress.
    /// </summary>
    internal static IEnumerator ReleasePhysics(ShipItem item)
    {
        for (int i = 0; i < 8; i++) yield return new WaitForFixedUpdate();
        if (!item || !item.itemRigidbodyC || item.held || item.nailed || GameState.currentlyLoading) yield break;
        ItemRigidbody physics = item.itemRigidbodyC;
        physics.attached = false; physics.disableCol = false; physics.inStove = false;
        Rigidbody body = physics.GetBody();
        if (body && physics.GetComponent<Collider>()) { body.useGravity = true; body.isKinematic = false; body.WakeUp(); }
    }
}

/// <summary>
/// Runs after every IslandSceneryScene Update but acts only on islands 37 and 30. A
/// QuestIslandStatus on the scene object limits attempts to one per second and stops them once
/// installed; after an exception the next attempt waits 10 s.
/// </summary>
[HarmonyPatch(typeof(IslandSceneryScene), "Update")]
internal static class QuestIslandInstaller
{
    [HarmonyPostfix]
    internal static void Postfix(IslandSceneryScene __instance)
    {
        int index = __instance.parentIslandIndex;
        if (index != 37 && index != 30) return;
        QuestIslandStatus status = __instance.GetComponent<QuestIslandStatus>();
        if (!status) status = __instance.gameObject.AddComponent<QuestIslandStatus>();
        if (status.Complete || Time.unscaledTime < status.NextAttempt) return;
        status.NextAttempt = Time.unscaledTime + 1f;
        GameObject area = null;
        try
        {
            Transform target = FindTarget(__instance.transform, index);
            if (!target)
            {
                if (!status.ReportedMissing) { status.ReportedMissing = true; WindTotemPlugin.Error("Quest anchor not found on island " + index + " under " + __instance.name + "; retrying."); }
                return;
            }
            QuestAnchorMarker existingMarker = target.GetComponent<QuestAnchorMarker>();
            // A marker on the anchor that still points to an area means it is already installed,
            // which prevents duplicate areas when the status component is new but the anchor is
            // not.
            if (existingMarker && existingMarker.Area) { status.Complete = true; return; }
            area = new GameObject(index == 37 ? "Wind Totem quest giver" : "Wind Totem quest delivery");
            area.SetActive(false);
            UnityEngine.SceneManagement.SceneManager.MoveGameObjectToScene(area, target.gameObject.scene);
            area.transform.position = target.position;
            Rigidbody physics = area.AddComponent<Rigidbody>();
            physics.isKinematic = true; physics.useGravity = false;
            area.layer = 2;
            Collider collider;
            // Island 37 gets the giver with a 4 m sphere; island 30 gets the drop point with a 3 m
            // box.
            if (index == 37) { SphereCollider sphere = area.AddComponent<SphereCollider>(); sphere.radius = 4f; collider = sphere; }
            else { BoxCollider box = area.AddComponent<BoxCollider>(); box.size = Vector3.one * 3f; collider = box; }
            collider.isTrigger = true;
            WindTotemQuestArea quest = area.AddComponent<WindTotemQuestArea>();
            quest.Source = target; quest.IsGiver = index == 37;
            area.SetActive(true);
            if (!existingMarker) existingMarker = target.gameObject.AddComponent<QuestAnchorMarker>();
            existingMarker.Area = area;
            status.Complete = true;
            WindTotemPlugin.Log("Installed " + area.name + " on island " + index + " at " + target.name +
                "; local=" + __instance.transform.InverseTransformPoint(target.position) +
                (index == 37 ? "; radius=4m." : "; size=3x3x3m."));
        }
        catch (Exception exception)
        {
            if (area) { area.SetActive(false); UnityEngine.Object.Destroy(area); }
            status.Complete = false; status.NextAttempt = Time.unscaledTime + 10f;
            WindTotemPlugin.Error("Quest trigger installation failed on island " + index + ": " + exception);
        }
    }

    /// <summary>
    /// Searches children, including inactive ones. On island 37 a child must match both the name
    /// and a local position within 0.5 m of the fixed point, so only the object at that spot
    /// qualifies.
    /// </summary>
    internal static Transform FindTarget(Transform island, int index)
    {
        if (index != 37 && index != 30) return null;
        foreach (Transform child in island.GetComponentsInChildren<Transform>(true))
        {
            if (index == 37 && child.name == "Modular NPC (1)" &&
                Vector3.Distance(island.InverseTransformPoint(child.position), new Vector3(-12.699f, 45.577f, 23.885f)) < 0.5f) return child;
            if (index == 30 && child.name == "building_arab_obelisk_small") return child;
        }
        return null;
    }
}

/// <summary>
/// Per-island install state kept on the scene object by QuestIslandInstaller.
/// </summary>
public sealed class QuestIslandStatus : MonoBehaviour
{
    public bool Complete;
    public bool ReportedMissing;
    public float NextAttempt;
}

/// <summary>
/// Links an anchor to the area built for it.
/// </summary>
public sealed class QuestAnchorMarker : MonoBehaviour { public GameObject Area; }
