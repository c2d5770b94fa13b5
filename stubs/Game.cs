// Stand-in for the host sailing game, which cannot be had here: the classes that the plug-in
// reads and patches, each doing its plain job, and a small scene with the objects that the
// plug-in looks for. Written from the plug-in's calls; nothing of the real game is copied.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class GameState
{
    public static bool currentlyLoading, justStarted, recovering, sleeping, inCursorMenu, inBed;
    public static Dictionary<string, string> modData;
}

public static class Refs
{
    public static Transform observerMirror;
}

public static class BoatCamera
{
    public static bool on;
}

public class GoPointerButton : MonoBehaviour
{
    public bool isLookedAt { get; private set; }
    public virtual void OnActivate() { }
    public void Look(GoPointer pointer) { isLookedAt = true; }
    public void ForceUnlook() { isLookedAt = false; }
}

public class PickupableItem : GoPointerButton
{
    public GoPointer held;
    public bool unclickable;
    public string lookText = "";
    public string description = "";
    public float holdDistance = 1f;
    public virtual void OnDrop() { }
    public virtual void ExtraLateUpdate() { }

    /// <summary>
    /// A held item stays holdDistance in front of the pointer that holds it.
    /// </summary>
    private void LateUpdate()
    {
        if (held) transform.position = held.transform.position + held.transform.forward * holdDistance;
        ExtraLateUpdate();
    }
}

public class ShipItem : PickupableItem
{
    /// <summary>
    /// The name shown to the player, apart from the object's name.
    /// </summary>
    public new string name;
    public bool big, sold, nailed;
    public float mass, health, floaterHeight, inventoryScale;
    public int value;
    public ItemRigidbody itemRigidbodyC;

    private void Awake()
    {
        itemRigidbodyC = GetComponent<ItemRigidbody>();
        if (!itemRigidbodyC) itemRigidbodyC = gameObject.AddComponent<ItemRigidbody>();
    }

    public void DestroyItem()
    {
        var save = GetComponent<SaveablePrefab>();
        if (save && SaveLoadManager.instance) save.Unregister();
        Destroy(gameObject);
    }
}

public sealed class ItemRigidbody : MonoBehaviour
{
    public bool attached, disableCol, inStove;
    private Rigidbody body;

    /// <summary>
    /// A new item hangs still until the game releases its physics.
    /// </summary>
    private void Awake()
    {
        body = GetComponent<Rigidbody>();
        if (body) return;
        body = gameObject.AddComponent<Rigidbody>();
        body.isKinematic = true;
        body.useGravity = false;
    }

    public ShipItem GetShipItem() => GetComponent<ShipItem>();
    public Rigidbody GetBody() => body;
}

/// <summary>
/// The player's pointer. Harmony patches DoRaycast and reads its private fields by name.
/// </summary>
public sealed class GoPointer : MonoBehaviour
{
    public enum PointerType { PLAYER_POINTER, MENU_POINTER }
    public PointerType type;
    public bool debugEditorPointer;
    public Transform pointer;
    public float reach = 3f;
    private RaycastHit hit;
    private Ray raycastRay;
    private GoPointerButton pointedAtButton;
    private float currentLookDistance;
    private PickupableItem heldItem;

    private void Update() { DoRaycast(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoRaycast()
    {
        raycastRay = new Ray(transform.position, transform.forward);
        Physics.Raycast(raycastRay, out hit, reach);
        var button = hit.collider ? hit.collider.GetComponentInParent<GoPointerButton>() : null;
        if (pointedAtButton && pointedAtButton != button) pointedAtButton.ForceUnlook();
        pointedAtButton = button;
        if (button) button.Look(this);
        currentLookDistance = hit.collider ? hit.distance : reach;
        pointer.position = raycastRay.GetPoint(currentLookDistance);
    }

    /// <summary>
    /// The player's interact button: drops the held item, or picks up the item pointed at, or
    /// presses the button pointed at.
    /// </summary>
    public void Click()
    {
        var item = pointedAtButton as PickupableItem;
        if (heldItem) { heldItem.OnDrop(); DropItem(); }
        else if (item && !item.unclickable) { heldItem = item; item.held = this; }
        else if (pointedAtButton) pointedAtButton.OnActivate();
    }

    public void DropItem()
    {
        if (heldItem) heldItem.held = null;
        heldItem = null;
    }
}

public sealed class SaveablePrefab : MonoBehaviour
{
    internal static int lastInstanceId;
    public int prefabIndex, instanceId, currentCrateId;
    public int parentObject = -1;

    public void SetParentObject(int id) { parentObject = id; }

    public void RegisterToSave()
    {
        if (instanceId == 0) instanceId = ++lastInstanceId;
        if (!SaveLoadManager.instance.currentPrefabs.Contains(this)) SaveLoadManager.instance.currentPrefabs.Add(this);
    }

    public void Unregister() { SaveLoadManager.instance.currentPrefabs.Remove(this); }
}

/// <summary>
/// Saves the registered items, the quest slots, the wind and the mods' data to one text file.
/// Methods that Harmony patches and that are called directly are kept from being inlined.
/// </summary>
public sealed class SaveLoadManager : MonoBehaviour
{
    public static SaveLoadManager instance;
    public string savePath = Path.Combine(AppContext.BaseDirectory, "slot0.save");
    public readonly List<SaveablePrefab> currentPrefabs = new List<SaveablePrefab>();
    private string[] loaded = new string[0];
    private float startedUntil;

    private void Awake() { instance = this; }

    private void Update()
    {
        if (GameState.justStarted && Time.unscaledTime >= startedUntil) GameState.justStarted = false;
    }

    public void SaveGame()
    {
        var lines = new List<string>();
        SaveModData(lines);
        foreach (var item in currentPrefabs.Where(p => p))
            lines.Add("item " + item.prefabIndex + " " + item.instanceId + " " + Format(item.transform.position));
        lines.Add("quests " + string.Join(",", Quests.instance.currentQuests));
        lines.Add("wind " + Format(Wind.currentBaseWind));
        File.WriteAllLines(savePath, lines);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadGame()
    {
        GameState.currentlyLoading = true;
        foreach (var item in currentPrefabs.ToArray())
            if (item) Destroy(item.gameObject);
        currentPrefabs.Clear();
        loaded = File.ReadAllLines(savePath);
        foreach (var field in loaded.Select(line => line.Split(' ')))
        {
            if (field[0] == "item")
            {
                // The item gets its saved id back; it joins the save list again through its own code.
                var item = Instantiate(PrefabsDirectory.instance.directory[int.Parse(field[1])], Parse(field, 3),
                    Quaternion.identity, FloatingOriginManager.instance.transform).GetComponent<SaveablePrefab>();
                item.instanceId = int.Parse(field[2]);
                SaveablePrefab.lastInstanceId = Math.Max(SaveablePrefab.lastInstanceId, item.instanceId);
            }
            else if (field[0] == "quests") Quests.instance.currentQuests = field[1].Split(',').Select(int.Parse).ToArray();
            else if (field[0] == "wind") Wind.instance.LoadWind(Parse(field, 1));
        }
        LoadModData();
        GameState.currentlyLoading = false;
        GameState.justStarted = true;
        startedUntil = Time.unscaledTime + 1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LoadModData()
    {
        GameState.modData = new Dictionary<string, string>();
        foreach (var line in loaded.Where(l => l.StartsWith("mod ")))
        {
            var pair = line.Substring(4).Split(new[] { '\t' }, 2);
            GameState.modData[pair[0]] = pair[1];
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveModData(List<string> lines)
    {
        foreach (var pair in GameState.modData ?? new Dictionary<string, string>())
            lines.Add("mod " + pair.Key + "\t" + pair.Value);
    }

    private static string Format(Vector3 v) => string.Join(" ", new[] { v.x, v.y, v.z }.Select(f => f.ToString("R", CultureInfo.InvariantCulture)));
    private static Vector3 Parse(string[] field, int at) => new Vector3(
        float.Parse(field[at], CultureInfo.InvariantCulture), float.Parse(field[at + 1], CultureInfo.InvariantCulture),
        float.Parse(field[at + 2], CultureInfo.InvariantCulture));
}

public sealed class PrefabsDirectory : MonoBehaviour
{
    public static PrefabsDirectory instance;
    public GameObject[] directory;
    private void Start() { instance = this; }
}

/// <summary>
/// Parent of the items in the world; the game shifts it to keep the player near the origin.
/// </summary>
public sealed class FloatingOriginManager : MonoBehaviour
{
    public static FloatingOriginManager instance;
    private void Awake() { instance = this; }
}

public sealed class Quests : MonoBehaviour
{
    public static Quests instance;
    public int[] currentQuests = new int[4];
    private void Awake() { instance = this; }
}

/// <summary>
/// Marks trade cargo.
/// </summary>
public sealed class Good : MonoBehaviour { }

/// <summary>
/// The current wind eases toward a target; every few seconds a new base wind is picked as target.
/// </summary>
public sealed class Wind : MonoBehaviour
{
    public static Wind instance;
    public static Vector3 currentWind, currentBaseWind;
    public Vector3 outCurrentBaseWind;
    public float minimumMagnitude = 4f, maximumMagnitude = 16f;
    private Vector3 currentWindTarget;
    private float nextChange;
    private readonly System.Random random = new System.Random(20);

    private void Awake()
    {
        instance = this;
        SetNewWindTarget();
        currentWind = currentWindTarget;
    }

    private void Update()
    {
        if (Time.time >= nextChange)
        {
            nextChange = Time.time + 5f;
            SetNewWindTarget();
        }
        currentWind = Vector3.Lerp(currentWind, currentWindTarget, Time.deltaTime);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SetNewWindTarget()
    {
        double angle = random.NextDouble() * 2.0 * Math.PI;
        float magnitude = Mathf.Lerp(minimumMagnitude, maximumMagnitude, (float)random.NextDouble());
        currentBaseWind = new Vector3((float)Math.Sin(angle), 0f, (float)Math.Cos(angle)) * magnitude;
        outCurrentBaseWind = currentBaseWind;
        currentWindTarget = currentBaseWind;
    }

    public void ForceNewWind(Vector3 wind)
    {
        currentBaseWind = wind;
        outCurrentBaseWind = wind;
        currentWindTarget = wind;
        currentWind = wind;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadWind(Vector3 saved) { ForceNewWind(saved); }
}

/// <summary>
/// An island's scenery; here it is always loaded, so its frame has nothing of its own to do.
/// </summary>
public sealed class IslandSceneryScene : MonoBehaviour
{
    public int parentIslandIndex;
    private void Update() { }
}

public sealed class Port : MonoBehaviour
{
    public int portIndex;
}

public sealed class PortDude : MonoBehaviour
{
    private Port port;
    private void Awake() { port = GetComponentInParent<Port>(); }
    public Port GetPort() => port;
}

/// <summary>
/// A cart loader: the carrier UI shows while the player stands in his trigger.
/// </summary>
public sealed class CargoTransportDude : MonoBehaviour
{
    public int carrierIndex;

    private void OnTriggerEnter(Collider other)
    {
        if (other.CompareTag("Player") && CargoCarrierUI.instance) CargoCarrierUI.instance.ShowUI(transform, carrierIndex);
    }

    private void OnTriggerExit(Collider other)
    {
        if (other.CompareTag("Player") && CargoCarrierUI.instance) CargoCarrierUI.instance.HideUI();
    }
}

public sealed class CargoCarrierButton : GoPointerButton { }

public sealed class CargoCarrierUI : MonoBehaviour
{
    public static CargoCarrierUI instance;
    public Renderer background;
    public CargoCarrierButton button;
    public TextMesh buttonText;

    private void Awake() { instance = this; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowUI(Transform transportDude, int carrierIndex)
    {
        transform.position = transportDude.position + Vector3.up * 2f;
        buttonText.text = "Hire carrier " + carrierIndex;
        background.gameObject.SetActive(true);
        button.gameObject.SetActive(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HideUI()
    {
        background.gameObject.SetActive(false);
        button.gameObject.SetActive(false);
    }
}

public sealed class TavernRumorsDude : MonoBehaviour
{
    public GameObject speechUI;
    public TextMesh text;
    public GoPointerButton drinkButton;

    /// <summary>
    /// The speech bubble stays hidden until the player talks to him.
    /// </summary>
    private void Awake() { speechUI.SetActive(false); }
}

/// <summary>
/// The scene of a new session. Everything is built inactive and then activated, so fields are
/// set before any Awake, as when a scene loads.
/// </summary>
public static class GameScene
{
    public static readonly Vector3 PlayerStart = new Vector3(0f, 1f, -50f);

    public static void Load() => Engine.LoadScene(Build);

    private static void Build()
    {
        GameState.currentlyLoading = GameState.justStarted = GameState.recovering = GameState.sleeping = false;
        GameState.inCursorMenu = GameState.inBed = BoatCamera.on = false;
        GameState.modData = new Dictionary<string, string>();
        Time.timeScale = 1f;
        var roots = new List<GameObject>();

        var player = Make(roots, "Player", null, PlayerStart);
        player.tag = "Player";
        player.AddComponent<SphereCollider>().radius = 0.4f;
        player.AddComponent<GoPointer>().pointer = Make(roots, "pointer dot", player, Vector3.zero).transform;
        Refs.observerMirror = player.transform;

        var game = Make(roots, "Game", null, Vector3.zero);
        game.AddComponent<SaveLoadManager>();
        game.AddComponent<Wind>();
        game.AddComponent<Quests>();
        Make(roots, "FloatingOriginManager", null, Vector3.zero).AddComponent<FloatingOriginManager>();

        // The game's prefabs sit under an inactive holder, so they never run.
        var prefabs = Make(roots, "Prefabs", null, Vector3.zero);
        var tea = Make(roots, "tea crate", prefabs, Vector3.zero);
        tea.tag = "Good";
        tea.transform.localScale = new Vector3(0.6f, 0.5f, 0.5f);
        var teaItem = tea.AddComponent<ShipItem>();
        teaItem.name = "tea";
        teaItem.holdDistance = 1.5f;
        tea.AddComponent<SaveablePrefab>().prefabIndex = 5;
        tea.AddComponent<Good>();
        tea.AddComponent<BoxCollider>();
        Mesh(tea, "Tea Crate");
        var directory = game.AddComponent<PrefabsDirectory>();
        directory.directory = new GameObject[40];
        directory.directory[5] = tea;

        var ui = Make(roots, "cargo carrier ui", null, Vector3.zero).AddComponent<CargoCarrierUI>();
        ui.background = Mesh(Make(roots, "background", ui.gameObject, Vector3.zero, new Vector3(1.5f, 0.8f, 0.05f)), "UI");
        ui.button = Make(roots, "button", ui.gameObject, new Vector3(0f, -0.6f, 0f)).AddComponent<CargoCarrierButton>();
        ui.buttonText = Text(Make(roots, "text", ui.button.gameObject, Vector3.zero), "Hire");
        ui.background.gameObject.SetActive(false);
        ui.button.gameObject.SetActive(false);

        var rumors = Make(roots, "tavern rumors dude", null, new Vector3(-200f, 1f, 0f)).AddComponent<TavernRumorsDude>();
        rumors.speechUI = Make(roots, "speech ui", rumors.gameObject, Vector3.zero);
        var bubble = Make(roots, "bubble", rumors.speechUI, new Vector3(0f, 0.5f, 0f));
        rumors.text = Text(Make(roots, "text", bubble, Vector3.zero), "Heard the news?");
        Mesh(Make(roots, "gfx", bubble, Vector3.zero, new Vector3(2f, 0.8f, 0.05f)), "UI");
        var drink = Make(roots, "drink button", rumors.speechUI, new Vector3(0f, -0.2f, 0f), new Vector3(0.6f, 0.2f, 0.05f));
        drink.AddComponent<BoxCollider>();
        Mesh(drink, "UI");
        Text(Make(roots, "label", drink, Vector3.zero), "Drink");
        rumors.drinkButton = drink.AddComponent<GoPointerButton>();

        var deadCove = Island(roots, 37, new Vector3(0f, 0f, 0f));
        Make(roots, "Modular NPC (1)", deadCove, new Vector3(-12.699f, 45.577f, 23.885f));
        var rock = Island(roots, 30, new Vector3(0f, 0f, 400f));
        Make(roots, "building_arab_obelisk_small", rock, new Vector3(5f, 2f, 5f));
        var happyBay = Island(roots, 18, new Vector3(400f, 0f, 0f));
        happyBay.AddComponent<Port>().portIndex = 20;
        Make(roots, "port dude", happyBay, new Vector3(0f, 1f, 0f)).AddComponent<PortDude>();
        var lee = Make(roots, "transport dude", happyBay, new Vector3(12f, 1f, 0f));
        lee.AddComponent<CargoTransportDude>().carrierIndex = 18;
        var trigger = lee.AddComponent<SphereCollider>();
        trigger.radius = 2f;
        trigger.isTrigger = true;

        foreach (var root in roots.Where(r => r != prefabs)) root.SetActive(true);
    }

    private static GameObject Make(List<GameObject> roots, string name, GameObject parent, Vector3 localPosition,
        Vector3? localScale = null)
    {
        var gameObject = new GameObject(name);
        if (parent) gameObject.transform.SetParent(parent.transform, false);
        else { gameObject.SetActive(false); roots.Add(gameObject); }
        gameObject.transform.localPosition = localPosition;
        gameObject.transform.localScale = localScale ?? Vector3.one;
        return gameObject;
    }

    private static GameObject Island(List<GameObject> roots, int index, Vector3 position)
    {
        var island = Make(roots, "island " + index + " scenery", null, position);
        island.AddComponent<IslandSceneryScene>().parentIslandIndex = index;
        return island;
    }

    private static Renderer Mesh(GameObject gameObject, string material)
    {
        var renderer = gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = material } };
        return renderer;
    }

    private static TextMesh Text(GameObject gameObject, string text)
    {
        var mesh = gameObject.AddComponent<TextMesh>();
        mesh.text = text;
        gameObject.AddComponent<MeshRenderer>();
        return mesh;
    }
}
