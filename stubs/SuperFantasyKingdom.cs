// Stand-in for the game's own SuperFantasyKingdom namespace: guests and caravans, races and
// resources, the managers the plug-in asks (day, game state, saves, items, resources, city, input,
// camera, menus), and the save files. Each does the game's plain part in the plainest working
// form; the world, its art and its rules beyond these calls are not rebuilt. The methods that the
// plug-in patches are declared NoInlining so the patches take.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;

namespace SuperFantasyKingdom
{
    /// <summary>NONE and Nothing are one value: no race.</summary>
    public enum Races { NONE, VIKING, LIZARD, UNDEAD, GOBLIN, ELF, MECHA, DWARF, MERFOLK, SKELETON, Nothing = NONE }

    public enum ResourceType { Nothing, GoldCoin, Wood, Stone, Iron, Scale, Bone, Mushroom, Crystal, Gear, Pearl }

    public class ResourceAmount
    {
        public ResourceType type;
        public int amount;
        public ResourceAmount(ResourceType type, int amount) { this.type = type; this.amount = amount; }
    }

    public class ResourceData
    {
        public ResourceType type;
        public Sprite icon;
        /// <summary>The building whose storage keeps this resource.</summary>
        public BuildingType storage;
        public string GetName() => type.ToString();
    }

    public class ResourcePacket
    {
        private static int nextIdentifier;
        private readonly int m_Identifier = ++nextIdentifier;
        private readonly ResourceType m_Type;
        private readonly int m_Amount;
        private bool m_Reserved;
        public ResourcePacket(ResourceType type, int amount) { m_Type = type; m_Amount = amount; }
        public bool IsReserved() => m_Reserved;
        public void SetReserved(bool value) => m_Reserved = value;
        public ResourceType GetResourceType() => m_Type;
        public int GetAmount() => m_Amount;
        public int GetIdentifier() => m_Identifier;
    }

    public class ResourceStorage
    {
        private readonly List<ResourcePacket> m_Packets = new List<ResourcePacket>();
        public ResourcePacket GetResourcePacket(int identifier) => m_Packets.FirstOrDefault(p => p.GetIdentifier() == identifier);
        public void AddResourcePacket(ResourcePacket packet, bool notify)
        {
            if (GetResourcePacket(packet.GetIdentifier()) == null) m_Packets.Add(packet);
        }
        public IEnumerable<ResourcePacket> GetAllResourcePackets() => m_Packets.ToArray();
        internal ResourcePacket Remove(int identifier)
        {
            var packet = GetResourcePacket(identifier);
            if (packet != null) m_Packets.Remove(packet);
            return packet;
        }
    }

    public class Item : ScriptableObject
    {
        private readonly string m_Identifier, m_Title, m_Description;
        private readonly ResourceAmount[] m_Costs;
        private readonly Sprite m_Icon;
        public Item(string identifier, string title, string description, params ResourceAmount[] costs)
        {
            name = m_Identifier = identifier; m_Title = title; m_Description = description; m_Costs = costs;
            m_Icon = Sprite.Named(identifier + " icon");
        }
        public string GetIdentifier() => m_Identifier;
        public string GetTitle() => m_Title;
        public string GetDescription() => m_Description;
        public Sprite GetIcon() => m_Icon;
        public ResourceAmount[] GetCosts() => m_Costs;
    }

    public class Guest : MonoBehaviour
    {
        private static readonly System.Random random = new System.Random(7);
        private bool m_Started;
        /// <summary>The guest takes its place for the day; a started guest stays started.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnLoad(int day) => m_Started = true;
        private int GetRandomValue(int max) => random.Next(Math.Max(0, max));
    }

    public class GuestCaravan : Guest
    {
        /// <summary>What each kingdom's caravans carry, by item key: the game's caravan data.</summary>
        public static readonly Dictionary<Races, List<string>> Stocks = new Dictionary<Races, List<string>>();
        private Races m_Kingdom;
        private List<string> m_Chosen = new List<string>();
        public void SetKingdom(Races kingdom) => m_Kingdom = kingdom;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnLoad(int day) => base.OnLoad(day);

        private List<string> GetItems() => Stocks.TryGetValue(m_Kingdom, out var stock) ? new List<string>(stock) : new List<string>();

        /// <summary>The player reaches the caravan: its merchant screen is filled and opened.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnCaravan()
        {
            var merchant = OverlayManager.Instance.GetMerchant();
            merchant.Init(Buy, Leave);
            Reroll(merchant, true);
            OverlayManager.Instance.Open(merchant);
        }

        /// <summary>Draws up to three items from the stock when asked, then shows the chosen ones.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Reroll(UIOverlayMerchant merchant, bool doChangeInventory)
        {
            if (doChangeInventory)
            {
                m_Chosen.Clear();
                var stock = GetItems();
                while (m_Chosen.Count < 3 && stock.Count > 0)
                {
                    var at = random.Next(stock.Count);
                    var id = AddressablesManager.Instance.GetItem(stock[at])?.GetIdentifier();
                    if (id != null && !m_Chosen.Contains(id)) m_Chosen.Add(id);
                    stock.RemoveAt(at);
                }
            }
            foreach (var id in m_Chosen)
            {
                var item = AddressablesManager.Instance.GetItem(id);
                if (item != null) merchant.AddItem(item, item.GetCosts());
            }
        }
        private static readonly System.Random random = new System.Random(11);

        private void Buy(int index, ResourceAmount[] costs)
        {
            ResourceManager.Instance.Spend(costs);
            ItemManager.Instance.SpawnDragItem(m_Chosen[index], Vector2.zero, true);
        }
        private void Leave(UIOverlayMerchant merchant) => OverlayManager.Instance.Cancel(true);
    }

    public class DaytimeManager : MonoBehaviour
    {
        public static DaytimeManager Instance { get; private set; }
        private int m_Day = 1;
        private void Awake() => Instance = this;
        public int CurrentDay() => m_Day;
        public void SetDay(int day) => m_Day = day;
    }

    public class GameManager : MonoBehaviour
    {
        public static GameManager Instance { get; private set; }
        private bool m_Running, m_Unloading, m_GameOver;
        private void Awake() => Instance = this;
        public bool IsGameRunning() => m_Running;
        public bool IsUnloading() => m_Unloading;
        public bool IsGameOver() => m_GameOver;
        internal void SetRunning(bool running) => m_Running = running;
        public void EndGame() { m_GameOver = true; m_Running = false; }
    }

    public class GameData
    {
        public string runID;
        public string hash;
        public int day;
    }

    public static class SaveManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Load(string path) => File.Exists(path) ? File.ReadAllText(path) : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Save(string path, string json, bool backup)
        {
            if (backup && File.Exists(path)) File.Copy(path, path + ".bak", true);
            File.WriteAllText(path, json);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameData LoadGameData(string path)
        {
            var json = Load(path);
            return string.IsNullOrEmpty(json) ? null : JsonConvert.DeserializeObject<GameData>(json);
        }
    }

    public class GameDataManager : MonoBehaviour
    {
        public static GameDataManager Instance { get; private set; }
        private GameData m_GameData;
        /// <summary>Stand-in only: the save slot's file, which the game builds from its save folder.</summary>
        public string SlotPath { get; set; }
        private void Awake() => Instance = this;
        private string GetPath() => SlotPath;

        /// <summary>Starts a run with fresh data.</summary>
        public void NewGame()
        {
            var run = Guid.NewGuid().ToString("N");
            m_GameData = new GameData { runID = run, hash = run.Substring(0, 8), day = 1 };
            Load();
        }

        /// <summary>Reads the slot's data and places the world from it.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PositionWorldBuildings() => m_GameData = SaveManager.LoadGameData(GetPath());

        /// <summary>Applies the data read to the running game.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load()
        {
            if (m_GameData == null) return;
            DaytimeManager.Instance.SetDay(m_GameData.day);
            GameManager.Instance.SetRunning(true);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            if (m_GameData == null) return;
            m_GameData.day = DaytimeManager.Instance.CurrentDay();
            SaveManager.Save(GetPath(), JsonUtility.ToJson(m_GameData), true);
        }
    }

    public class AddressablesManager : MonoBehaviour
    {
        public static AddressablesManager Instance { get; private set; }
        private readonly Dictionary<string, Item> m_Items = new Dictionary<string, Item>();
        private void Awake() => Instance = this;
        /// <summary>Makes the item loadable under its identifier and any older keys.</summary>
        public void Register(Item item, params string[] keys)
        {
            m_Items[item.GetIdentifier()] = item;
            foreach (var key in keys) m_Items[key] = item;
        }
        public void Unregister(string key) => m_Items.Remove(key);
        public Item GetItem(string key) => key != null && m_Items.TryGetValue(key, out var item) ? item : null;
    }

    public class DragItem
    {
        private readonly string m_Identifier;
        public DragItem(string identifier) { m_Identifier = identifier; }
        public string GetItemIdentifier() => m_Identifier;
    }

    public class ItemManager : MonoBehaviour
    {
        public static ItemManager Instance { get; private set; }
        private readonly List<DragItem> m_DragItems = new List<DragItem>();
        private void Awake() => Instance = this;
        public void SpawnDragItem(string identifier, Vector2 position, bool animate)
        {
            if (AddressablesManager.Instance.GetItem(identifier) != null) m_DragItems.Add(new DragItem(identifier));
        }
        public IEnumerable<DragItem> GetDragItems() => m_DragItems;
    }

    public class ResourceManager : MonoBehaviour
    {
        public static ResourceManager Instance { get; private set; }
        private readonly Dictionary<ResourceType, int> m_StartingResources = new Dictionary<ResourceType, int>();
        private void Awake() => Instance = this;
        public Dictionary<ResourceType, int> GetStartingResourcesDictionary() => m_StartingResources;
        /// <summary>Tells the resource display to redraw that resource; there is no display here.</summary>
        public void ResourceAmountChanged(ResourceType type) { }
        internal bool CanAfford(ResourceAmount[] costs) =>
            (costs ?? Array.Empty<ResourceAmount>()).All(c => m_StartingResources.TryGetValue(c.type, out var n) && n >= c.amount);
        internal void Spend(ResourceAmount[] costs)
        {
            foreach (var cost in costs ?? Array.Empty<ResourceAmount>())
                if (m_StartingResources.TryGetValue(cost.type, out var n)) m_StartingResources[cost.type] = n - cost.amount;
        }
    }

    public class CityManager : MonoBehaviour
    {
        public static CityManager Instance { get; private set; }
        private readonly Dictionary<BuildingType, BuildingCity> m_Buildings = new Dictionary<BuildingType, BuildingCity>();
        private void Awake() => Instance = this;
        public BuildingCity GetBuilding(BuildingType type) => m_Buildings.TryGetValue(type, out var building) ? building : null;
        public BuildingCity Build(BuildingType type) => GetBuilding(type) ?? (m_Buildings[type] = new BuildingCity(type));
        public IEnumerable<BuildingCity> GetBuildings() => m_Buildings.Values;
    }

    public class RaceManager : MonoBehaviour
    {
        public static RaceManager Instance { get; private set; }
        private Races m_Race = Races.DWARF;
        private readonly Dictionary<ResourceType, ResourceData> m_Resources = new Dictionary<ResourceType, ResourceData>();
        private void Awake()
        {
            Instance = this;
            foreach (ResourceType type in Enum.GetValues(typeof(ResourceType)))
                if (type != ResourceType.Nothing)
                    m_Resources[type] = new ResourceData
                    {
                        type = type,
                        icon = Sprite.Named(type + " icon"),
                        storage = type == ResourceType.GoldCoin ? BuildingType.Treasury : BuildingType.Warehouse
                    };
        }
        public Races GetRace() => m_Race;
        public void SetRace(Races race) => m_Race = race;
        public ResourceData GetResourceData(ResourceType type) => m_Resources.TryGetValue(type, out var data) ? data : null;
        public Sprite GetResourceIcon(ResourceType type) => GetResourceData(type)?.icon;
    }

    public class Helper : MonoBehaviour
    {
        public static Helper Instance { get; private set; }
        private static readonly Dictionary<Races, ResourceType> KingdomResources = new Dictionary<Races, ResourceType>
        {
            [Races.VIKING] = ResourceType.Iron, [Races.LIZARD] = ResourceType.Scale, [Races.UNDEAD] = ResourceType.Bone,
            [Races.GOBLIN] = ResourceType.Mushroom, [Races.ELF] = ResourceType.Crystal, [Races.MECHA] = ResourceType.Gear,
            [Races.DWARF] = ResourceType.Stone, [Races.MERFOLK] = ResourceType.Pearl, [Races.SKELETON] = ResourceType.Bone,
        };
        private void Awake() => Instance = this;
        public string GetKingdomTitle(Races race) =>
            race == Races.NONE ? "No Kingdom" : char.ToUpperInvariant(race.ToString()[0]) + race.ToString().Substring(1).ToLowerInvariant() + " Kingdom";
        public ResourceType GetKingdomResource(Races race) => KingdomResources.TryGetValue(race, out var type) ? type : ResourceType.Nothing;
    }

    public class GamepadManager : MonoBehaviour
    {
        public static GamepadManager Instance { get; private set; }
        private GameObject m_ToSelect;
        private readonly Dictionary<string, Sprite> m_Prompts = new Dictionary<string, Sprite>();
        private void Awake() => Instance = this;
        public PlayerInput GetPlayerInput() => GetComponent<PlayerInput>();
        public string GetCurrentControlScheme() => GetPlayerInput()?.currentControlScheme;
        public bool IsGamepadInUse() => GetCurrentControlScheme() == "Gamepad";
        public GameObject GetGameObjectToSelect() => m_ToSelect;
        public void SetGameObjectToSelect(GameObject target, bool instant)
        {
            m_ToSelect = target;
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(target);
        }
        /// <summary>The prompt sprite for a gamepad binding path; other devices have none.</summary>
        public Sprite GetButtonPrompt(string path, bool alternative)
        {
            if (path == null || !path.StartsWith("<Gamepad>/")) return null;
            if (!m_Prompts.TryGetValue(path, out var sprite)) m_Prompts[path] = sprite = Sprite.Named("Prompt " + path.Substring(10));
            return sprite;
        }
    }

    public class GameCamera : MonoBehaviour
    {
        public static GameCamera Instance { get; private set; }
        private bool m_InCutscene;
        private void Awake() => Instance = this;
        /// <summary>Moves the camera to the target; with nothing to film, the move ends at once.</summary>
        public void StartCutscene(Vector2 target, float duration, Action onFinished, bool lockInput, bool skipable)
        {
            m_InCutscene = true;
            onFinished?.Invoke();
        }
        public void EndCutscene() => m_InCutscene = false;
        public bool InCutscene() => m_InCutscene;
    }

    public class PauseMenuManger : MonoBehaviour
    {
        public static PauseMenuManger Instance { get; private set; }
        private bool m_InMenu;
        private void Awake() => Instance = this;
        public bool InMenu() => m_InMenu;
        public void SetInMenu(bool value) => m_InMenu = value;
    }

    public class SettingsManager : MonoBehaviour
    {
        public static SettingsManager Instance { get; private set; }
        private float m_UIScaling = 1;
        private void Awake() => Instance = this;
        public float GetUIScaling() => m_UIScaling;
    }

    public class SpriteAnimator : MonoBehaviour
    {
        private readonly List<Sprite> m_Sprites = new List<Sprite>();
        public void SetSprites(IEnumerable<Sprite> sprites) { m_Sprites.Clear(); m_Sprites.AddRange(sprites); }
        public IEnumerable<Sprite> GetSprites() => m_Sprites;
    }

    public class PrefabsManager : MonoBehaviour
    {
        public static PrefabsManager Instance { get; private set; }
        private GameObject m_DropChest;
        private void Awake()
        {
            Instance = this;
            m_DropChest = new GameObject("DropChest");
            m_DropChest.AddComponent<SpriteAnimator>().SetSprites(Enumerable.Range(0, 4).Select(i => Sprite.Named("Chest_" + i)));
        }
        public GameObject GetDropChest() => m_DropChest;
    }
}
