using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;
using UnityEngine.UI;

namespace CaravanCommissions;

/// <summary>
/// Cards for promised goods on the caravan merchant screen. Picking one claims the item
/// from the commission book, spawns it, and confirms the overlay.
/// </summary>
internal static class DeliveryCards
{
    private static readonly AccessTools.FieldRef<UIOverlayMerchant, GameObject> Prefab = AccessTools.FieldRefAccess<UIOverlayMerchant, GameObject>("itemCard");
    private static readonly AccessTools.FieldRef<UIOverlayMerchant, UIEffectKeywordDictionary> Keywords = AccessTools.FieldRefAccess<UIOverlayMerchant, UIEffectKeywordDictionary>("keywordDictionary");
    private static readonly MethodInfo GetSelection = AccessTools.DeclaredMethod(typeof(UIOverlayMerchant), "GetSelection");
    private static readonly MethodInfo Select = AccessTools.DeclaredMethod(typeof(UIOverlayMerchant), "Select", new[] { typeof(UICard) });

    /// <summary>The caravan merchant's own item card prefab.</summary>
    internal static GameObject ItemCardPrefab(UIOverlayMerchant screen) => Prefab(screen);

    /// <summary>Spawns the item as a drag item and reports whether a new drop of it appeared.</summary>
    private static bool Grant(string id)
    {
        var manager = ItemManager.Instance;
        return ObserveSpawn(manager, id, key => manager.SpawnDragItem(key, new Vector2(0, 3f), false));
    }

    /// <summary>
    /// Runs <paramref name="spawn"/> and reports whether it put a drop of the item into the
    /// manager that was not there before.
    /// <para>
    /// A throwing spawn is caught and logged rather than passed on.
    /// </para>
    /// </summary>
    internal static bool ObserveSpawn(ItemManager manager, string id, Action<string> spawn)
    {
        // ToArray copies the list before spawning, so the baseline cannot grow along with the
        // spawn.
        var before = manager.GetDragItems().ToArray();
        try { spawn(id); }
        catch (Exception error) { Plugin.Log?.LogWarning("Commission spawn hook failed: " + error.Message); }
        // Drops are matched by reference, so an older drop of the same item does not count as new.
        return manager.GetDragItems().Any(drop => drop is not null && drop.GetItemIdentifier() == id
            && !before.Any(previous => ReferenceEquals(previous, drop)));
    }

    /// <summary>
    /// Cards for every promised item the caravan carries, added to the merchant's selection
    /// the way a plain click adds them.
    /// </summary>
    internal static void Show(UIOverlayMerchant screen, Plugin.Visit visit)
    {
        // Each click checks the book's list against this array, so cards stop working once that
        // list is replaced.
        string[] promised = Plugin.Book.items;
        foreach (string id in promised)
        {
            if (!OfferIds.Available(id, Pool.Identify)) continue;
            var parent = (Transform)GetSelection.Invoke(screen, null);
            var card = UnityEngine.Object.Instantiate(Prefab(screen), parent).GetComponent<UICardItem>();
            card.Init(AddressablesManager.Instance.GetItem(id), Keywords(screen), true, () =>
            {
                // Stale clicks do nothing: the visit must still be open, the list unchanged, no
                // panel shown, and this screen current and owned by the visit.
                if (!visit.Available || Plugin.Book.items != promised || Plugin.Panel != null || !Plugin.IsCurrent(screen) || !Plugin.Owns(screen, visit)) return;
                // A failed claim cancels the overlay instead of confirming it.
                if (!Plugin.Book.Claim(visit.Day, visit.Number, promised, id, Pool.Identify, Grant))
                {
                    OverlayManager.Instance.Cancel(true);
                    return;
                }
                OverlayManager.Instance.Confirm();
                GameCamera.Instance.StartCutscene(Vector2.zero, 0, GameCamera.Instance.EndCutscene, true, true);
            }, false, true);
            // This also runs the merchant's own Select, so the card joins the selection as a plain
            // click would.
            card.GetCardButton().onClick.AddListener(() => Select.Invoke(screen, new object[] { card }));
            // The controller highlights and navigates by GameObject, so gamepad players
            // need the card's button selected to steer onto it.
            GamepadManager.Instance.SetGameObjectToSelect(card.GetCardButton().gameObject, false);
        }
    }
}
