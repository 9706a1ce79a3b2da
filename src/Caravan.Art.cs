/*
 * Builds the foreign-kingdom offer pages used for ordering and finds each kingdom's caravan
 * artwork. Pool.Eligible borrows the live guest caravan and rewrites its private kingdom field to
 * each kingdom in turn. For each one it reads the stock that the game's own GetItems returns,
 * pages it through OfferIds and resolves each page's items, and a finally block puts the visiting
 * kingdom back. CaravanIllustration picks sprites that Unity has already loaded by name and caches
 * them per kingdom.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
namespace CaravanCommissions {
    internal sealed class Pool {
        /// <summary>
        /// Eligible relies on this private method's List&lt;string&gt; result following m_Kingdom,
        /// which it rewrites before each call.
        /// </summary>
        private static readonly System.Reflection.MethodInfo GetItems = HarmonyLib.AccessTools.DeclaredMethod(typeof(SuperFantasyKingdom.GuestCaravan), "GetItems");
        private static readonly HarmonyLib.AccessTools.FieldRef<SuperFantasyKingdom.GuestCaravan, SuperFantasyKingdom.Races> GuestKingdom
            = HarmonyLib.AccessTools.FieldRefAccess<SuperFantasyKingdom.GuestCaravan, SuperFantasyKingdom.Races>("m_Kingdom");
        internal string Title;
        internal SuperFantasyKingdom.Races Kingdom;
        internal string[] Ids;
        internal SuperFantasyKingdom.Item[] Items;
        internal static SuperFantasyKingdom.Races VisitingKingdom(SuperFantasyKingdom.GuestCaravan guest) =>
            GuestKingdom(guest);
        /// <summary>
        /// Yields null when no item matches the key.
        /// </summary>
        internal static string Identify(string key) =>
            SuperFantasyKingdom.AddressablesManager.Instance.GetItem(key)?.GetIdentifier();
        internal static List<string> Stock(SuperFantasyKingdom.GuestCaravan guest) =>
            (List<string>)GetItems.Invoke(guest, null);
        internal static List<Pool> Eligible(SuperFantasyKingdom.GuestCaravan guest) {
            var pools = new List<Pool>();
            SuperFantasyKingdom.Races visitor = GuestKingdom(guest);
            try {
                foreach (SuperFantasyKingdom.Races kingdom in Enum.GetValues(typeof(SuperFantasyKingdom.Races))) {
                    // NONE and the player's own race are skipped, so only foreign kingdoms get
                    // pages.
                    if (kingdom == SuperFantasyKingdom.Races.NONE || kingdom == SuperFantasyKingdom.RaceManager.Instance.GetRace()) continue;
                    GuestKingdom(guest) = kingdom;
                    string[][] pages = OfferIds.Pages(OfferIds.FromPool(Stock(guest), Identify)).ToArray();
                    for (int i = 0; i < pages.Length; i++) {
                        string title = SuperFantasyKingdom.Helper.Instance.GetKingdomTitle(kingdom);
                        // Example: stock split into 3 pages gives titles ending " (1/3)" to "
                        // (3/3)", while a single page keeps the bare kingdom title.
                        if (pages.Length > 1) title += $" ({i + 1}/{pages.Length})";
                        pools.Add(new Pool {
                            Title = title,
                            Kingdom = kingdom,
                            Ids = pages[i],
                            Items = pages[i].Select(SuperFantasyKingdom.AddressablesManager.Instance.GetItem).ToArray()
                        });
                    }
                }
            } finally {
                GuestKingdom(guest) = visitor;
            }
            return pools;
        }
    }

    internal static class CaravanIllustration {
        /// <summary>
        /// Maps sprite asset names to kingdoms, and Get returns null for any race absent here.
        /// </summary>
        private static readonly Dictionary<string, SuperFantasyKingdom.Races> Kingdoms = new Dictionary<string, SuperFantasyKingdom.Races> {
            ["Caravans_0"] = SuperFantasyKingdom.Races.VIKING,
            ["Caravans_8"] = SuperFantasyKingdom.Races.LIZARD,
            ["Caravans_16"] = SuperFantasyKingdom.Races.UNDEAD,
            ["Caravans_24"] = SuperFantasyKingdom.Races.GOBLIN,
            ["Caravans_32"] = SuperFantasyKingdom.Races.ELF,
            ["Caravans_40"] = SuperFantasyKingdom.Races.MECHA,
            ["Caravans_48"] = SuperFantasyKingdom.Races.DWARF,
            ["Caravans_56"] = SuperFantasyKingdom.Races.MERFOLK,
            ["Caravans_64"] = SuperFantasyKingdom.Races.SKELETON
        };
        private static readonly Dictionary<SuperFantasyKingdom.Races, Sprite> Sprites = new Dictionary<SuperFantasyKingdom.Races, Sprite>();

        /// <summary>
        /// A cached sprite counts only while the Unity object is alive. On a miss every loaded
        /// Sprite is scanned and all mapped names found are cached at once. If the art isn't loaded
        /// yet, null comes back and the next call scans again.
        /// </summary>
        internal static Sprite Get(SuperFantasyKingdom.Races kingdom) {
            if (!Kingdoms.ContainsValue(kingdom)) return null;
            if (Sprites.TryGetValue(kingdom, out Sprite sprite) && sprite) return sprite;
            foreach (Sprite candidate in Resources.FindObjectsOfTypeAll<Sprite>())
                if (Kingdoms.TryGetValue(candidate.name, out SuperFantasyKingdom.Races owner)) Sprites[owner] = candidate;
            return Sprites.TryGetValue(kingdom, out sprite) ? sprite : null;
        }
    }
}
