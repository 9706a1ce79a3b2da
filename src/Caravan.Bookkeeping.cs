/*
 * Shows promised commission goods as item cards on the merchant overlay and hands one over when
 * the player picks it. Show reuses the screen's own card prefab, keyword dictionary, selection
 * container and private Select method, reached through reflection. Each card's callback first
 * rechecks that the visit, the book and the screen are still the ones it was built for. It then
 * lets Plugin.Book.Claim decide, with Grant spawning the item and ObserveSpawn checking that it
 * appeared.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace CaravanCommissions {
    internal static class DeliveryCards {
        private static readonly AccessTools.FieldRef<SuperFantasyKingdom.UI.UIOverlayMerchant, GameObject> Prefab
            = AccessTools.FieldRefAccess<SuperFantasyKingdom.UI.UIOverlayMerchant, GameObject>("itemCard");
        private static readonly AccessTools.FieldRef<SuperFantasyKingdom.UI.UIOverlayMerchant, SuperFantasyKingdom.UI.UIEffectKeywordDictionary> Keywords
            = AccessTools.FieldRefAccess<SuperFantasyKingdom.UI.UIOverlayMerchant, SuperFantasyKingdom.UI.UIEffectKeywordDictionary>("keywordDictionary");
        private static readonly MethodInfo GetSelection = AccessTools.DeclaredMethod(typeof(SuperFantasyKingdom.UI.UIOverlayMerchant), "GetSelection");
        private static readonly MethodInfo Select = AccessTools.DeclaredMethod(typeof(SuperFantasyKingdom.UI.UIOverlayMerchant), "Select", new[] { typeof(SuperFantasyKingdom.UI.UICard) });
        internal static GameObject ItemCardPrefab(SuperFantasyKingdom.UI.UIOverlayMerchant screen) => Prefab(screen);

        private static bool Grant(string id) {
            var manager = SuperFantasyKingdom.ItemManager.Instance;
            return ObserveSpawn(manager, id, key => manager.SpawnDragItem(key, new Vector2(0, 3), false));
        }

        /// <summary>
        /// Returns true only if, after spawn, a drag item with this identifier exists that is not
        /// one of the references captured beforehand, so an identical item already on the field
        /// does not count. A throwing spawn is logged, and the result is still decided by that same
        /// check.
        /// </summary>
        internal static bool ObserveSpawn(SuperFantasyKingdom.ItemManager manager, string id,
            Action<string> spawn) {
            SuperFantasyKingdom.DragItem[] before = manager.GetDragItems().ToArray();
            try { spawn(id); }
            catch (Exception e) { Plugin.Log?.LogWarning("Commission spawn hook failed: " + e.Message); }
            return manager.GetDragItems().Any(drop => !(drop is null) && drop.GetItemIdentifier() == id
                && !before.Any(previous => ReferenceEquals(previous, drop)));
        }

        internal static void Show(SuperFantasyKingdom.UI.UIOverlayMerchant screen, Plugin.Visit visit) {
            // Captured by reference: the callback refuses to act once Plugin.Book.items has been
            // replaced, so a card built for an older list cannot claim against a new one.
            string[] promised = Plugin.Book.items;
            foreach (string id in promised) {
                if (!OfferIds.Available(id, Pool.Identify)) continue;
                Transform parent = (Transform)GetSelection.Invoke(screen, null);
                SuperFantasyKingdom.UI.UICardItem card = UnityEngine.Object.Instantiate(Prefab(screen), parent)
                    .GetComponent<SuperFantasyKingdom.UI.UICardItem>();
                card.Init(SuperFantasyKingdom.AddressablesManager.Instance.GetItem(id), Keywords(screen), true, () => {
                    // Any failed guard, including Plugin.Panel evaluating true, makes the click do
                    // nothing and leaves the overlay open.
                    if (!visit.Available || Plugin.Book.items != promised || Plugin.Panel
                        || !Plugin.IsCurrent(screen) || !Plugin.Owns(screen, visit)) return;
                    // A false result from Claim cancels the overlay instead of confirming it, and
                    // no cutscene starts.
                    if (!Plugin.Book.Claim(visit.Day, visit.Number, promised, id, Pool.Identify, Grant)) {
                        SuperFantasyKingdom.OverlayManager.Instance.Cancel(true);
                        return;
                    }
                    SuperFantasyKingdom.OverlayManager.Instance.Confirm();
                    SuperFantasyKingdom.GameCamera.Instance.StartCutscene(Vector2.zero, 0,
                        SuperFantasyKingdom.GameCamera.Instance.EndCutscene, true, true);
                }, false, true);
                Button button = card.GetCardButton();
                button.onClick.AddListener(() => Select.Invoke(screen, new object[] { card }));
                SuperFantasyKingdom.GamepadManager.Instance.SetGameObjectToSelect(button.gameObject, false);
            }
        }
    }
}
