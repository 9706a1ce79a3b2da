/*
 * Lets the tests drive the host example's world and read what it prints. The static constructor
 * builds one game, registers the daily caravan plug-in through the host's "daily" line and loads
 * the commission plug-in before any test runs. Start rebuilds the managers for each test but keeps
 * that plug-in object and the one DailyCaravan, resets the shared caravan stocks, and plays a
 * fixed setup before the test's own lines. Play sends lines through Program.Line with the console
 * redirected, so they cannot be run in parallel.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using CaravanCommissions;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CaravanCommissions.Tests;

/// <summary>Drives the plug-in through the host example's lines, on a fresh game world per test.</summary>
internal static class Game
{
    internal static readonly DailyCaravan Daily;
    /// <summary>
    /// "daily" has to come before LoadPlugin, because the host only accepts it before the plug-in
    /// loads.
    /// </summary>
    static Game()
    {
        Program.BuildGame();
        Program.Line("daily");
        Daily = Program.daily;
        Program.LoadPlugin();
    }

    internal static void Start(params string[] lines)
    {
        Program.BuildGame();
        // BuildGame leaves the daily plug-in alone, so its info is registered again and Launching
        // is turned off, whatever an earlier test left.
        Chainloader.PluginInfos["sfk.dailycaravan"] = Daily.Info;
        Daily.Launching = false;
        GuestCaravan.Stocks.Clear();
        // The six items come in two groups of three, and old_sword is an old key of sword. The
        // Viking stock lists sword twice, once under each key; the Elf stock has four ids, so it
        // spans two pages. Each test starts with 10 gold.
        Play("race DWARF",
            "item sword Sword \"A plain blade.\" 2 GoldCoin old_sword", "item bow Bow \"Shoots far.\" 3 GoldCoin",
            "item axe Axe \"Chops wood.\" 1 GoldCoin", "item harp Harp \"Elven music.\" 2 GoldCoin",
            "item lamp Lamp \"Elven light.\" 2 GoldCoin", "item leaf \"Leaf Cloak\" \"Light and green.\" 4 GoldCoin",
            "stock VIKING sword bow axe old_sword", "stock ELF harp lamp leaf bow", "give GoldCoin 10", "newgame");
        Play(lines);
    }

    internal static string Play(params string[] lines)
    {
        // Program.Line prints everything it does, so Play returns that output as a string, and the
        // finally block puts the real console back even if a line throws.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try { foreach (var line in lines) Program.Line(line); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    /// <summary>Orders Elf Kingdom (1/2) (harp, lamp, leaf) at caravan 1, a Viking caravan, today.</summary>
    internal static void Order() =>
        Play("arrive VIKING", "open 1", "cancel", "click \"Next Pool\"", "give Stone 3 Warehouse", "click \"Review Order\"", "click \"Pay and Commission\"");

    internal static UIOverlayMerchant Merchant => OverlayManager.Instance.GetMerchant();
    internal static UICardItem[] Cards => Merchant.GetComponentsInChildren<UICardItem>();
    internal static string Title(UICardItem card) => card.transform.Find("Title").GetComponent<TMP_Text>().text;
    /// <summary>
    /// Several texts can share one name, so every match is returned in panel order and tests pick
    /// one by index.
    /// </summary>
    internal static string[] Texts(string name) =>
        Plugin.Panel.GetComponentsInChildren<TMP_Text>().Where(t => t.name == name).Select(t => t.text).ToArray();
    internal static Button Control(string name) => Plugin.Panel.GetComponentsInChildren<Button>().Single(b => b.name == name);
    internal static int Today => DaytimeManager.Instance.CurrentDay();
}
