/*
 * Tests the order book, offer ids, payment, pools and save hooks one at a time, mostly on bare
 * values and callbacks, without the panel. OrderBook and the id and payment helpers take their
 * lookups and side effects as delegates, so each case can be set by a lambda. The pool and save
 * tests still need a world from Game.Start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using Xunit;

namespace CaravanCommissions.Tests;

/// <summary>The rules the jobs rest on: the order book, offer ids, payment, pools and the save hooks.</summary>
public class RuleTests
{
    /// <summary>
    /// The ids of the Elf pool's first page.
    /// </summary>
    static readonly string[] Harp = { "harp", "lamp", "leaf" };
    /// <summary>
    /// Every id is known except "gone", which stands for an item that no longer resolves.
    /// </summary>
    static string Known(string id) => id == "gone" ? null : id;

    /// <summary>
    /// Gives a book with an order placed on visit 1 of day 4.
    /// </summary>
    static OrderBook Placed()
    {
        var book = new OrderBook();
        book.StartVisit(4, false);
        Assert.True(book.Place(4, 1, "Elf Kingdom", Harp, () => true));
        return book;
    }

    [Fact]
    public void OrderBook_numbers_visits_per_day_and_rebuilds_counters_from_spent()
    {
        var book = new OrderBook();
        // Two dawn starts on day 4 both get visit 1, and the first ordinary start gets 2.
        Assert.Equal((1, 1, 2), (book.StartVisit(4, true), book.StartVisit(4, true), book.StartVisit(4, false)));
        Assert.True(book.Finish(4, 1, false));
        // Once visit 1 is finished, it is no longer available. Visit 2 of day 5 is not available
        // either, since day 5 has not started.
        Assert.False(book.Available(4, 1));
        Assert.False(book.Available(5, 2));
        // A start on a new day numbers from 1 again and clears the spent list.
        Assert.Equal(1, book.StartVisit(5, false));
        Assert.Empty(book.spent);
        var loaded = new OrderBook { day = 5, spent = { 1, 3 } };
        // A loaded book has no counter, so after spent {1, 3} the dawn visit is still 1 and the
        // next ordinary visit is 3 + 1 = 4.
        Assert.Equal((1, 4), (loaded.StartVisit(5, true), loaded.StartVisit(5, false)));
    }

    [Fact]
    public void OrderBook_places_only_valid_paid_orders_and_none_over_a_pending_one()
    {
        var book = new OrderBook();
        book.StartVisit(4, false);
        // An order with a repeated id is refused, and so is one whose payment fails. Neither
        // leaves an order pending or spends a visit.
        Assert.False(book.Place(4, 1, "Elf Kingdom", new[] { "harp", "harp", "leaf" }, () => true));
        Assert.False(book.Place(4, 1, "Elf Kingdom", Harp, () => false));
        Assert.False(book.Pending);
        Assert.Empty(book.spent);
        var promised = (string[])Harp.Clone();
        // Place only succeeds if the Finish call made inside payment returns false, so the visit
        // is already closed while payment runs.
        Assert.True(book.Place(4, 1, "Elf Kingdom", promised, () => !book.Finish(4, 1, true)));
        // Changing the caller's array afterwards leaves the book's items as they were, so the book
        // keeps its own copy.
        promised[0] = "axe";
        Assert.Equal(Harp, book.items);
        book.StartVisit(4, false);
        // A second order is refused while one is pending, even on a new visit.
        Assert.False(book.Place(4, 2, "Viking Kingdom", new[] { "sword", "bow", "axe" }, () => true));
    }

    [Fact]
    public void OrderBook_claims_only_an_ordered_item_that_is_granted()
    {
        var book = Placed();
        book.BeginDay(5);
        book.StartVisit(5, false);
        // If the item cannot be granted, the order stays pending and no visit is spent.
        Assert.False(book.Claim(5, 1, book.items, "lamp", Known, _ => false));
        Assert.True(book.Pending);
        Assert.Empty(book.spent);
        // sword was never ordered.
        Assert.False(book.Claim(5, 1, book.items, "sword", Known, _ => true));
        // An array with the same contents is refused. Only the book's own items array is accepted.
        Assert.False(book.Claim(5, 1, (string[])Harp.Clone(), "lamp", Known, _ => true));
        Assert.True(book.Claim(5, 1, book.items, "lamp", Known, _ => true));
        Assert.False(book.Pending);
        // A successful claim closes the order and clears its pool.
        Assert.Null(book.pool);
    }

    [Fact]
    public void OrderBook_exchanges_only_when_an_item_is_gone_and_all_replacements_are_offered()
    {
        var book = Placed();
        book.StartVisit(4, false);
        var sword = new[] { "sword", "bow", "axe" };
        // Exchange is refused while every ordered item is still known.
        Assert.False(book.Exchange(4, 2, book.items, "Viking Kingdom", sword, Known));
        book.items[1] = "gone";
        // A replacement set that itself holds an unknown id is refused.
        Assert.False(book.Exchange(4, 2, book.items, "Viking Kingdom", new[] { "sword", "bow", "gone" }, Known));
        Assert.True(book.Exchange(4, 2, book.items, "Viking Kingdom", sword, Known));
        Assert.Equal("Viking Kingdom", book.pool);
        // Visit 1 was spent by Place and visit 2 by the exchange.
        Assert.Equal(new[] { 1, 2 }, book.spent);
        Assert.Equal(sword, book.items);
    }

    [Fact]
    public void OfferIds_weight_repeats_draw_up_to_the_limit_and_wrap_pages()
    {
        // In this lookup, old_sword resolves to sword and alias resolves to an unknown id.
        string Identify(string key) => key == "old_sword" ? "sword" : key == "alias" ? "gone" : Known(key);
        // Weighted drops the empty key and the unknown alias, and keeps both keys for sword, so
        // sword counts twice.
        Assert.Equal(new[] { "sword", "sword", "bow" }, OfferIds.Weighted(new[] { "sword", "old_sword", "", "alias", "bow" }, Identify));
        Assert.Equal(new[] { "sword", "bow" }, OfferIds.FromPool(new[] { "sword", "old_sword", "bow" }, Identify));
        var two = new[] { "a", "b", "a" };
        // Only two distinct ids exist, so a limit of 5 yields 2. A limit of 0 still yields one,
        // and a picker returning 99 still gives a then b.
        Assert.Equal(2, OfferIds.Draw(two, n => new Random(1).Next(n), 5).Length);
        Assert.Single(OfferIds.Draw(two, n => 0, 0));
        Assert.Equal(new[] { "a", "b" }, OfferIds.Draw(two, n => 99, 2));
        // Pages hold three ids each, and the last one wraps to the start: d, a, b. Two ids make no
        // page.
        Assert.Equal(new[] { new[] { "a", "b", "c" }, new[] { "d", "a", "b" } }, OfferIds.Pages(new[] { "a", "b", "c", "d" }));
        Assert.Empty(OfferIds.Pages(new[] { "a", "b" }));
    }

    /// <summary>
    /// Builds a warehouse holding stone packets of the given amounts, its one-unit stone packets,
    /// and a take delegate that removes a packet by id.
    /// </summary>
    static ResourceStorage Stored(out ResourcePacket[] units, out Func<int, ResourcePacket> take, params int[] amounts)
    {
        var building = new BuildingCity(BuildingType.Warehouse);
        foreach (var amount in amounts) building.AddResourcePacket(new ResourcePacket(ResourceType.Stone, amount), false);
        units = CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(), ResourceType.Stone);
        take = id => building.TakeResourcePacket(id, false);
        return building.GetStorage();
    }

    [Fact]
    public void CommissionPayment_takes_three_single_units_and_refunds_on_a_failed_hook()
    {
        // The packets hold 1, 2, 1, 1 and 1 stone, giving four one-unit packets. The reserved
        // packet and the wood packet are left out. Taking three of five packets leaves two.
        var storage = Stored(out var units, out var take, 1, 2, 1, 1, 1);
        var reserved = new ResourcePacket(ResourceType.Stone, 1);
        reserved.SetReserved(true);
        Assert.Equal(4, CommissionPayment.Units(storage.GetAllResourcePackets().Append(reserved).Append(new ResourcePacket(ResourceType.Wood, 1)), ResourceType.Stone).Length);
        Assert.True(CommissionPayment.Take(units, storage, take, p => storage.AddResourcePacket(p, false)));
        Assert.Equal(2, storage.GetAllResourcePackets().Count());

        storage = Stored(out units, out take, 1, 1);
        // Two units are not enough, so Take fails.
        Assert.False(CommissionPayment.Take(units, storage, take, p => throw new Exception()));

        storage = Stored(out units, out take, 1, 1, 1);
        var taken = 0;
        // The second take throws and the hook fails, yet all three packets end up back in storage.
        Assert.False(CommissionPayment.Take(units, storage, id => ++taken < 2 ? take(id) : throw new InvalidOperationException("jammed"), p => throw new Exception()));
        Assert.Equal(3, storage.GetAllResourcePackets().Count());

        storage = Stored(out units, out take, 1, 1, 1);
        var stray = new ResourcePacket(ResourceType.Stone, 1);
        // When take hands back a different packet from the one asked for, Take fails, and storage
        // ends up holding both that packet and the first unit.
        Assert.False(CommissionPayment.Take(units, storage, id => { take(id); return stray; }, p => { }));
        Assert.Contains(stray, storage.GetAllResourcePackets());
        Assert.Contains(units[0], storage.GetAllResourcePackets());
    }

    [Fact]
    public void CommissionPayment_takes_starting_resources_only_when_three_are_there()
    {
        var stock = new Dictionary<ResourceType, int> { [ResourceType.Stone] = 5, [ResourceType.Wood] = 2 };
        // Stone goes from 5 to 5 − 3 = 2. Two wood is too few and is left as it is, and a type
        // missing from the map fails.
        Assert.True(CommissionPayment.TakeStarting(stock, ResourceType.Stone));
        Assert.False(CommissionPayment.TakeStarting(stock, ResourceType.Wood));
        Assert.False(CommissionPayment.TakeStarting(stock, ResourceType.Iron));
        Assert.Equal((2, 2), (stock[ResourceType.Stone], stock[ResourceType.Wood]));
    }

    [Fact]
    public void Pool_pages_foreign_kingdoms_only_and_restores_the_visitor()
    {
        // NONE and the player's race, DWARF, have stock but are left out. The Elf stock's four ids
        // split into two pages.
        Game.Start("stock NONE harp lamp leaf", "stock DWARF harp lamp leaf", "arrive MERFOLK");
        var guest = Program.caravans[0];
        var pools = Pool.Eligible(guest);
        Assert.Equal(new[] { "Viking Kingdom", "Elf Kingdom (1/2)", "Elf Kingdom (2/2)" }, pools.Select(p => p.Title));
        Assert.Equal(new[] { "sword", "bow", "axe" }, pools[0].Ids);
        // Page 2 wraps to bow, harp, lamp, so its first item is Bow.
        Assert.Equal("Bow", pools[2].Items[0].GetTitle());
        // After Eligible, the guest's kingdom must still be MERFOLK.
        Assert.Equal(Races.MERFOLK, Pool.VisitingKingdom(guest));
    }

    [Fact]
    public void SaveHooks_write_no_book_for_an_untouched_day_and_a_tavern_save_keeps_its_own()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        string bare = Path.Combine(folder, "bare.json"), tavern = Path.Combine(folder, "tavern.json");
        Game.Start($"save {bare}");
        // A save made before any commission activity has no commission entry.
        Assert.DoesNotContain("caravanCommissionsV1", File.ReadAllText(bare));
        Game.Order();
        Game.Play($"tavern load {bare}", $"tavern save {tavern}");
        // The tavern save carries the book its load read, which had none, not the order now
        // pending.
        Assert.DoesNotContain("caravanCommissionsV1", File.ReadAllText(tavern));
        // The appended book has a null spent list and only items, and loading it gives no pending
        // order.
        File.WriteAllText(tavern, File.ReadAllText(bare).TrimEnd('}') + ",\"caravanCommissionsV1\":{\"spent\":null,\"items\":[\"harp\",\"lamp\",\"leaf\"]}}");
        Game.Play($"load {tavern}");
        Assert.False(Plugin.Book.Pending);
    }
}
