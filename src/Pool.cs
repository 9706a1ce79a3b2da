using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SuperFantasyKingdom;

namespace CaravanCommissions;

/// <summary>
/// A trading caravan's stock: item ids grouped by owning kingdom in the caravan catalogue's
/// order, each group split into pages. A group stands for that kingdom and one of its pages
/// is a batch the player can be handed.
/// </summary>
internal sealed class Pool
{
    private static readonly MethodInfo GetItems = AccessTools.DeclaredMethod(typeof(GuestCaravan), "GetItems");
    private static readonly AccessTools.FieldRef<GuestCaravan, Races> Kingdom = AccessTools.FieldRefAccess<GuestCaravan, Races>("m_Kingdom");

    internal string Title;
    internal string[] Ids;
    internal Item[] Items;

    /// <summary>Item identity of a stock key.</summary>
    internal static string Identify(string key) => AddressablesManager.Instance.GetItem(key)?.GetIdentifier();

    /// <summary>A caravan's stock, in the caravan catalogue's own order.</summary>
    internal static List<string> Stock(GuestCaravan guest) => (List<string>)GetItems.Invoke(guest, null);

    /// <summary>
    /// The caravan's stock grouped by owning kingdom, skipping the player's own.
    /// <para>
    /// The game keys that grouping off the caravan's own kingdom, so the caravan switches
    /// race while it enumerates and restores it afterwards.
    /// </para>
    /// </summary>
    internal static List<Pool> Eligible(GuestCaravan guest)
    {
        var choices = new List<Pool>();
        // Saved before the loop so the finally block can restore the caravan's own kingdom even if
        // a lookup throws partway through.
        var actual = Kingdom(guest);
        try
        {
            foreach (Races race in Enum.GetValues(typeof(Races)))
            {
                // The player's own kingdom and Races.NUMBER never get a group.
                if (race == Races.NUMBER || race == RaceManager.Instance.GetRace()) continue;
                Kingdom(guest) = race;
                // Stock is re-read after each switch because its contents follow the kingdom
                // currently set on the caravan.
                string[][] pages = OfferIds.Pages(OfferIds.FromPool(Stock(guest), Identify)).ToArray();
                for (int page = 0; page < pages.Length; page++)
                {
                    string title = Helper.Instance.GetKingdomTitle(race);
                    // Only a kingdom with several pages gets a suffix, so three pages read as
                    // (1/3), (2/3) and (3/3).
                    if (pages.Length > 1) title += $" ({page + 1}/{pages.Length})";
                    choices.Add(new Pool
                    {
                        Title = title,
                        Ids = pages[page],
                        Items = pages[page].Select(AddressablesManager.Instance.GetItem).ToArray(),
                    });
                }
            }
        }
        finally
        {
            Kingdom(guest) = actual;
        }
        return choices;
    }
}
