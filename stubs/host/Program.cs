// Host example: plays the part of BepInEx's chainloader and of the game, which cannot run here.
// It builds the game's managers, loads the plug-in as the chainloader does, then reads one game
// event per line (from the file named on the command line, or standard input) and calls the game
// stand-in's own method for it, so the plug-in's patches run as in the game. After each line it
// prints what changed, and the commission panel's desk whole while it is open. The lines:
//   version V | daily [offers N]     game version; the daily caravan plug-in (before the plug-in loads)
//   race R | item ID "Title" "Text" PRICE RESOURCE [OLD_KEY...] | forget KEY | stock RACE KEY...
//   give RESOURCE N [BUILDING]      starting resources, or N one-unit packets in a building's storage
//   newgame | day | launching on|off
//   arrive RACE (Guest.OnLoad) | reload N (GuestCaravan.OnLoad) | open N (GuestCaravan.OnCaravan)
//   select K (the merchant's K-th card) | cancel (the merchant's Cancel button) | back (a Back press)
//   click NAME (a control of the panel, or a card by title) | press Overlay/Left|Right | scheme S
//   save PATH | load PATH | tavern load|save PATH | pending (CommissionCalendar.TryGetPendingDelivery)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using CaravanCommissions;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>The optional daily caravan plug-in that the commission plug-in asks about.</summary>
[BepInPlugin("sfk.dailycaravan", "Daily Caravan", "1.0.0")]
internal sealed class DailyCaravan : BaseUnityPlugin
{
    public bool Launching { get; set; }
}

internal static class Program
{
    internal static readonly List<GuestCaravan> caravans = new List<GuestCaravan>();
    static readonly TavernSaveManager tavern = new TavernSaveManager();
    internal static GameObject game, plugin;
    internal static DailyCaravan daily;
    static List<string> shown = new List<string>();
    static readonly Action<Guest, int> GuestOnLoad = NonVirtual();

    static int Main(string[] args)
    {
        var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        BuildGame();
        string line;
        while ((line = input.ReadLine()) != null) Line(line);
        return 0;
    }

    /// <summary>One frame: the line's event, then the frame's LateUpdate, then what changed.</summary>
    internal static void Line(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith("#")) return;
        Console.WriteLine("> " + line);
        Frame.Next();
        try { Run(Words(line)); }
        catch (Exception e) when (e is FormatException || e is ArgumentException || e is ArgumentOutOfRangeException || e is IndexOutOfRangeException || e is KeyNotFoundException)
        {
            Console.WriteLine("  ! could not read the line: " + e.Message);
        }
        Frame.LateUpdate();
        Show();
    }

    /// <summary>The game's scene: its managers on one object, with an event system and player input.</summary>
    internal static void BuildGame()
    {
        caravans.Clear();
        shown.Clear();
        game = new GameObject("Game");
        foreach (var type in new[] { typeof(DaytimeManager), typeof(GameManager), typeof(GameDataManager), typeof(AddressablesManager),
            typeof(ItemManager), typeof(ResourceManager), typeof(CityManager), typeof(RaceManager), typeof(Helper), typeof(GamepadManager),
            typeof(GameCamera), typeof(PauseMenuManger), typeof(SettingsManager), typeof(PrefabsManager), typeof(OverlayManager), typeof(EventSystem) })
            game.AddComponent(type);
        EventSystem.current = game.GetComponent<EventSystem>();
        var keyboard = new InputDevice("Keyboard");
        var pad = new Gamepad();
        var actions = new InputActionAsset();
        foreach (var (name, key, button) in new[] { ("Left", "q", "leftShoulder"), ("Right", "e", "rightShoulder") })
        {
            var action = new InputAction(name);
            action.AddBinding("<Keyboard>/" + key, "Keyboard&Mouse", keyboard[key]);
            action.AddBinding("<Gamepad>/" + button, "Gamepad", pad[button]);
            action.Enable();
            actions.AddAction("Overlay", action);
        }
        var player = game.AddComponent<PlayerInput>();
        player.actions = actions;
        Scheme("Keyboard&Mouse", keyboard, pad);
        schemes = (keyboard, pad);
    }
    static (InputDevice keyboard, Gamepad pad) schemes;
    static void Scheme(string scheme, InputDevice keyboard, Gamepad pad)
    {
        var player = game.GetComponent<PlayerInput>();
        player.currentControlScheme = scheme;
        player.devices = new UnityEngine.InputSystem.Utilities.ReadOnlyArray<InputDevice>(new[] { scheme == "Gamepad" ? pad : keyboard });
    }

    /// <summary>As the chainloader: the BaseUnityPlugin type carrying BepInPlugin, added to a new GameObject.</summary>
    internal static void LoadPlugin()
    {
        if (plugin) return;
        var type = Assembly.Load("CaravanCommissions").GetTypes().Single(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<BepInPlugin>() != null);
        plugin = new GameObject(type.Name);
        plugin.AddComponent(type);
    }

    /// <summary>The game's call of Guest.OnLoad itself for a new arrival, not GuestCaravan's override.</summary>
    static Action<Guest, int> NonVirtual()
    {
        var method = new DynamicMethod("GuestOnLoad", null, new[] { typeof(Guest), typeof(int) }, typeof(Guest), true);
        var il = method.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0); il.Emit(OpCodes.Ldarg_1);
        il.Emit(OpCodes.Call, typeof(Guest).GetMethod(nameof(Guest.OnLoad)));
        il.Emit(OpCodes.Ret);
        return (Action<Guest, int>)method.CreateDelegate(typeof(Action<Guest, int>));
    }

    static string[] Words(string line) =>
        Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
    static T Parse<T>(string word) where T : struct => (T)Enum.Parse(typeof(T), word, true);
    static UIOverlayMerchant Merchant => OverlayManager.Instance.GetMerchant();
    static int Today => DaytimeManager.Instance.CurrentDay();

    internal static void Run(string[] w)
    {
        switch (w[0])
        {
            case "version": Application.version = w[1]; return;
            case "daily":
                // Only before the plug-in loads, as a soft dependency is loaded first.
                daily = new GameObject("Daily Caravan").AddComponent<DailyCaravan>();
                if (w.Length > 2 && w[1] == "offers") daily.Config.Bind("Offers", "ChoicesPerOffer", int.Parse(w[2]));
                Chainloader.PluginInfos["sfk.dailycaravan"] = daily.Info;
                return;
        }
        LoadPlugin();
        switch (w[0])
        {
            case "plugin": return;
            case "race": RaceManager.Instance.SetRace(Parse<Races>(w[1])); return;
            case "item":
                AddressablesManager.Instance.Register(new Item(w[1], w[2], w[3], new ResourceAmount(Parse<ResourceType>(w[5]), int.Parse(w[4]))), w.Skip(6).ToArray());
                return;
            case "forget": AddressablesManager.Instance.Unregister(w[1]); return;
            case "stock": GuestCaravan.Stocks[Parse<Races>(w[1])] = w.Skip(2).ToList(); return;
            case "newgame": GameDataManager.Instance.NewGame(); return;
            case "launching": daily.Launching = w[1] == "on"; return;
            case "arrive":
                var caravan = new GameObject("Caravan " + (caravans.Count + 1)).AddComponent<GuestCaravan>();
                caravan.SetKingdom(Parse<Races>(w[1]));
                caravans.Add(caravan);
                GuestOnLoad(caravan, Today);
                Console.WriteLine($"  caravan {caravans.Count} ({w[1]}) arrives");
                return;
            case "reload": caravans[int.Parse(w[1]) - 1].OnLoad(Today); return;
            case "open": caravans[int.Parse(w[1]) - 1].OnCaravan(); return;
            case "select":
                var card = Merchant.GetComponentsInChildren<UICardItem>()[int.Parse(w[1]) - 1];
                Click(card.GetCardButton());
                return;
            case "day": DaytimeManager.Instance.SetDay(Today + 1); return;
            case "save":
                GameDataManager.Instance.SlotPath = w[1];
                GameDataManager.Instance.Save();
                ShowSaved(w[1]);
                return;
            case "load":
                GameDataManager.Instance.SlotPath = w[1];
                GameDataManager.Instance.PositionWorldBuildings();
                GameDataManager.Instance.Load();
                return;
            case "tavern":
                tavern.SlotPath = w[2];
                if (w[1] == "load") tavern.Load(); else { tavern.Save(); ShowSaved(w[2]); }
                return;
            case "pending":
                var found = CommissionCalendar.TryGetPendingDelivery(out var visitDay);
                Console.WriteLine($"  TryGetPendingDelivery: {found}, day {visitDay}");
                return;
            case "give":
                var type = Parse<ResourceType>(w[1]);
                var count = int.Parse(w[2]);
                if (w.Length > 3)
                    for (int i = 0; i < count; i++) CityManager.Instance.Build(Parse<BuildingType>(w[3])).AddResourcePacket(new ResourcePacket(type, 1), false);
                else
                {
                    var stock = ResourceManager.Instance.GetStartingResourcesDictionary();
                    stock[type] = (stock.TryGetValue(type, out var n) ? n : 0) + count;
                }
                return;
            case "cancel": Click(Merchant.transform.Find("Panel/Buttons/Cancel/Button").GetComponent<Button>()); return;
            case "back": OverlayManager.Instance.Cancel(false); return;
            case "click":
                var root = Plugin.Panel != null ? Plugin.Panel.transform : Merchant.transform;
                var button = root.GetComponentsInChildren<Button>().FirstOrDefault(b => b.name == w[1])
                    ?? Merchant.GetComponentsInChildren<UICardItem>().Where(c => Title(c) == w[1]).Select(c => c.GetCardButton()).FirstOrDefault();
                if (button == null) throw new ArgumentException("no control named " + w[1]);
                Click(button);
                return;
            case "press": game.GetComponent<PlayerInput>().actions.FindAction(w[1], true).Perform(); return;
            case "scheme": Scheme(w[1], schemes.keyboard, schemes.pad); return;
            default: throw new ArgumentException("unknown line " + w[0]);
        }
    }

    /// <summary>A click reaches a button only while it is active and interactable, as in Unity.</summary>
    static void Click(Button button)
    {
        if (!button.isActiveAndEnabled || !button.IsInteractable()) { Console.WriteLine($"  ({button.name} is not interactable)"); return; }
        button.onClick.Invoke();
    }

    static string Title(UICardItem card) => card.transform.Find("Title").GetComponent<TMP_Text>().text;

    static void ShowSaved(string path)
    {
        var text = File.ReadAllText(path);
        var at = text.IndexOf("\"caravanCommissionsV1\"");
        Console.WriteLine("  saved " + (at < 0 ? "without commissions" : text.Substring(at, text.Length - at - 1)));
    }

    /// <summary>Prints the lines of the state that differ from the last print, then the panel's desk whole.</summary>
    static void Show()
    {
        var now = State().ToList();
        foreach (var line in now.Where(l => !shown.Contains(l))) Console.WriteLine("  " + line);
        shown = now;
        if (Plugin.Panel != null) foreach (var line in Desk()) Console.WriteLine("  " + line);
    }

    static IEnumerable<string> State()
    {
        yield return $"day {Today}";
        yield return "resources: " + string.Join(", ", ResourceManager.Instance.GetStartingResourcesDictionary().Select(r => $"{r.Value} {r.Key}"))
            + string.Concat(CityManager.Instance.GetBuildings().Select(b => $"; {b.Type}: " + string.Join(", ",
                b.GetStorage().GetAllResourcePackets().GroupBy(p => p.GetResourceType()).Select(g => $"{g.Sum(p => p.GetAmount())} {g.Key}"))));
        var book = Plugin.Book;
        yield return $"book: day {book.day}, visits {book.lastVisit}, dawn {book.dawnVisit}, spent [{string.Join(",", book.spent)}], order "
            + (book.Pending ? $"{book.pool}: {string.Join(", ", book.items)}" : "none");
        yield return Plugin.Panel != null ? "commission panel open" : "commission panel closed";
        yield return "dropped items: " + string.Join(", ", ItemManager.Instance.GetDragItems().Select(d => d.GetItemIdentifier()));
        var merchant = Merchant;
        if (!merchant.isActiveAndEnabled) { yield return "merchant closed"; yield break; }
        yield return $"merchant: {merchant.GetHeaderText()} | {merchant.GetText()} | cancel: {merchant.GetCancelText()}";
        foreach (var card in merchant.GetComponentsInChildren<UICardItem>())
        {
            var price = card.transform.Find("Price");
            yield return $"  card {Title(card)}{(price.gameObject.activeSelf ? $" ({price.GetComponent<TMP_Text>().text})" : "")}{(card.CanBeClicked() ? "" : " unclickable")}";
        }
    }

    static IEnumerable<string> Desk()
    {
        yield return "commission panel:";
        var selected = EventSystem.current.currentSelectedGameObject;
        foreach (var node in Plugin.Panel.GetComponentsInChildren<Transform>())
        {
            var depth = 0;
            for (var t = node.parent; t != null && t != Plugin.Panel.transform; t = t.parent) depth++;
            var pad = new string(' ', 2 + depth * 2);
            if (node.GetComponent<Button>() is { } b)
                yield return $"{pad}[{node.name}]{(b.IsInteractable() ? "" : " disabled")}{(selected == node.gameObject ? " selected" : "")}";
            else if (node.GetComponent<TMP_Text>() is { } text && text.text.Length > 0)
                yield return $"{pad}{node.name}: {text.text.Replace("\n", " / ")}";
            else if (node.name == "Game glyph" && node.GetComponent<Image>() is { enabled: true } glyph)
                yield return $"{pad}glyph: {glyph.sprite?.name}";
        }
    }
}
