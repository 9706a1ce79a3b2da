/*
 * Each test starts a fresh world with Game.Start, plays host lines and then checks the plug-in's
 * order book, its panel, the merchant's cards and the items dropped. The tests only use the
 * plug-in's public state, and they run in whatever order xUnit picks, so each one sets up
 * everything it needs.
 */
using System.IO;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace CaravanCommissions.Tests;

/// <summary>One test for each job, run through the host example's lines with the patches applied.</summary>
public class JobTests
{
    [Fact]
    public void Loading_warns_only_on_untested_versions_and_applies_the_patches()
    {
        Game.Start();
        // Destroying the plug-in object lets the next "plugin" line load a new instance, and the
        // version has to be set first because the version check runs at load.
        string Reload(string version)
        {
            Object.Destroy(Program.plugin);
            Application.version = version;
            return Game.Play("plugin");
        }
        var untested = Reload("0.9.2");
        Assert.Contains("0.9.2 is untested", untested);
        var tested = Reload("0.8.71");
        Assert.DoesNotContain("untested", tested);
        Assert.Contains("Caravan Commissions 0.1.7 loaded", tested);
        // The patch on GuestCaravan.Reroll must be owned by the plug-in's Harmony id.
        Assert.Contains("calsatro.sfk.caravancommissions", Harmony.GetPatchInfo(AccessTools.Method(typeof(GuestCaravan), "Reroll")).Owners);
    }

    [Fact]
    public void Visits_are_numbered_a_dawn_visit_keeps_one_and_a_spent_visit_opens_nothing()
    {
        Game.Start();
        // While the daily caravan is launching, both arrivals share visit 1 as the dawn visit.
        // Afterwards the Elf arrival becomes visit 2, and reloading that caravan keeps the number
        // at 2.
        Game.Daily.Launching = true;
        Game.Play("arrive VIKING", "arrive VIKING");
        Assert.Equal((1, 1), (Plugin.Book.lastVisit, Plugin.Book.dawnVisit));
        Game.Daily.Launching = false;
        Game.Play("arrive ELF", "reload 3");
        Assert.Equal(2, Plugin.Book.lastVisit);
        // Buying card 1 spends visit 2, so opening the same caravan again shows no merchant.
        Game.Play("open 3", "select 1", "open 3");
        Assert.Equal(new[] { 2 }, Plugin.Book.spent);
        Assert.False(Game.Merchant.isActiveAndEnabled);
    }

    [Fact]
    public void Offers_are_drawn_from_the_stock_up_to_the_limit_with_their_prices()
    {
        Game.Start("arrive VIKING", "open 1");
        // The four Viking stock keys give only three titles, because old_sword counts as sword.
        Assert.Equal(new[] { "Axe", "Bow", "Sword" }, Game.Cards.Select(Game.Title).OrderBy(t => t));
        var bow = Game.Cards.Single(c => Game.Title(c) == "Bow");
        Assert.True(Plugin.CardPrices.TryGetValue(bow, out var costs));
        Assert.Equal((ResourceType.GoldCoin, 3), (costs[0].type, costs[0].amount));
        // With the daily plug-in offering 2 choices, the next caravan shows 2 cards.
        Game.Play("daily offers 2", "arrive VIKING", "open 2");
        Assert.Equal(2, Game.Cards.Length);
    }

    [Fact]
    public void Buying_a_clickable_card_ends_the_visit_and_an_unclickable_one_does_not()
    {
        // The player is left with 10 − 9 = 1 gold, so Bow at 3 cannot be bought and its click
        // spends nothing. Axe at 1 gold can be bought.
        Game.Start("give GoldCoin -9", "arrive VIKING", "open 1", "click Bow");
        Assert.Empty(Plugin.Book.spent);
        Assert.True(Game.Merchant.isActiveAndEnabled);
        Game.Play("click Axe");
        Assert.Equal(new[] { 1 }, Plugin.Book.spent);
        Assert.Contains("axe", ItemManager.Instance.GetDragItems().Select(d => d.GetItemIdentifier()));
    }

    [Fact]
    public void The_panel_cycles_pools_and_pays_three_units_only_when_they_are_there()
    {
        // Cancel opens the panel on the Viking pool. One Next Pool and one Right press bring it to
        // Elf page 2.
        Game.Start("arrive VIKING", "open 1", "cancel");
        Assert.Equal("Viking Kingdom", Game.Texts("Pool")[1]);
        Game.Play("click \"Next Pool\"", "press Overlay/Right");
        Assert.Equal("Elf Kingdom (2/2)", Game.Texts("Pool")[1]);
        // Under the keyboard scheme the key names are the Left and Right bindings, q and e.
        Assert.Equal(new[] { "[Q]", "[E]" }, Game.Texts("Key name"));
        // Two stones are one short of the three-unit price, so Pay stays disabled and nothing is
        // ordered.
        Game.Play("give Stone 2 Warehouse", "click \"Review Order\"", "click \"Pay and Commission\"");
        Assert.False(Game.Control("Pay and Commission").interactable);
        Assert.False(Plugin.Book.Pending);
        // Back leaves the review, and Review is clicked again after the third stone arrives.
        Game.Play("give Stone 1 Warehouse", "back", "click \"Review Order\"", "click \"Pay and Commission\"");
        Assert.Equal("Elf Kingdom (2/2)", Plugin.Book.pool);
        Assert.Equal(new[] { "bow", "harp", "lamp" }, Plugin.Book.items);
        // All three one-unit stone packets leave the warehouse.
        Assert.Empty(CityManager.Instance.GetBuilding(BuildingType.Warehouse).GetStorage().GetAllResourcePackets());
        Assert.Null(Plugin.Panel);
        Assert.False(Game.Merchant.isActiveAndEnabled);
    }

    [Fact]
    public void A_later_visit_delivers_a_promised_item_and_closes_the_order()
    {
        Game.Start();
        Game.Order();
        // Order placed the Elf page 1 order on day 1. On the next day, caravan 2 shows the
        // promised items as a delivery.
        Game.Play("day", "arrive ELF", "open 2");
        Assert.Equal(new[] { "Harp", "Lamp", "Leaf Cloak" }, Game.Cards.Select(Game.Title));
        Assert.Equal("Commission Delivery", Game.Merchant.GetHeaderText());
        Game.Play("click Lamp");
        Assert.False(Plugin.Book.Pending);
        Assert.Contains("lamp", ItemManager.Instance.GetDragItems().Select(d => d.GetItemIdentifier()));
        Assert.False(Game.Merchant.isActiveAndEnabled);
    }

    [Fact]
    public void Back_leaves_review_then_the_panel_and_Todays_Items_returns_to_the_cards()
    {
        Game.Start("arrive VIKING", "open 1", "cancel", "click \"Review Order\"", "back");
        Assert.Equal("Caravan Commissions", Game.Texts("Heading").Single());
        Game.Play("back");
        Assert.Null(Plugin.Panel);
        Assert.True(Game.Cards[0].GetCardButton().IsInteractable());
        Game.Play("cancel", "click \"Today's Items\"");
        Assert.Null(Plugin.Panel);
        Assert.Equal(Game.Cards[0].GetCardButton().gameObject, EventSystem.current.currentSelectedGameObject);
    }

    [Fact]
    public void Leaving_a_delivery_defers_it_and_a_missing_item_lets_the_order_be_exchanged()
    {
        Game.Start();
        Game.Order();
        // Backing out of the delivery keeps the order pending but spends visit 1 of the new day.
        Game.Play("day", "arrive ELF", "open 2", "back");
        Assert.True(Plugin.Book.Pending);
        Assert.Equal(new[] { 1 }, Plugin.Book.spent);
        // Once harp is no longer known, the order cannot be delivered, so the merchant offers to
        // exchange it, and the exchange takes the panel's first pool, Viking.
        Game.Play("forget harp", "arrive ELF", "open 3");
        Assert.Equal("Exchange Order", Game.Merchant.GetCancelText());
        Game.Play("cancel", "click \"Review Order\"", "click \"Exchange for Free\"");
        Assert.Equal("Viking Kingdom", Plugin.Book.pool);
        Assert.Equal(new[] { "sword", "bow", "axe" }, Plugin.Book.items);
    }

    [Fact]
    public void The_book_is_saved_in_the_game_file_and_read_back_through_loads_and_tavern_saves()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string run = Path.Combine(folder, "run.json"), tavern = Path.Combine(folder, "tavern.json"), bare = Path.Combine(folder, "bare.json");
        Game.Start();
        Game.Order();
        var items = Plugin.Book.items;
        // A new game clears the book, so the check after the loads shows the book came back from
        // the file.
        Game.Play($"save {run}", "newgame");
        Assert.False(Plugin.Book.Pending);
        // The run save goes through a tavern save before loading, so the book has to survive that
        // round trip.
        Game.Play($"tavern load {run}", $"tavern save {tavern}", $"load {tavern}");
        Assert.Equal(items, Plugin.Book.items);
        // This cuts the commission entry and everything after it from the run save and closes the
        // object. Loading a file without the entry resets the book to no order and day -1.
        File.WriteAllText(bare, File.ReadAllText(run).Split(",\"caravanCommissionsV1\"")[0] + "}");
        Game.Play($"load {bare}");
        Assert.False(Plugin.Book.Pending);
        Assert.Equal(-1, Plugin.Book.day);
    }

    [Fact]
    public void The_calendar_gives_the_delivery_day_only_while_its_merchant_is_open()
    {
        Game.Start();
        Assert.False(CommissionCalendar.TryGetPendingDelivery(out _));
        Game.Order();
        // An order is pending, but no delivery merchant is open, so the day reads -1.
        Assert.True(CommissionCalendar.TryGetPendingDelivery(out var closed));
        Assert.Equal(-1, closed);
        Game.Play("day", "arrive ELF", "open 2");
        Assert.True(CommissionCalendar.TryGetPendingDelivery(out var open));
        Assert.Equal(Game.Today, open);
        // Once the game ends, there is no pending delivery and the day is -1.
        GameManager.Instance.EndGame();
        Assert.False(CommissionCalendar.TryGetPendingDelivery(out var over));
        Assert.Equal(-1, over);
    }
}
