/*
 * Builds a full-screen overlay on top of the merchant screen that sets today's offered items
 * beside an eligible pool for the next caravan. From it the player can pay a material cost to
 * commission that pool, or exchange or close an order already paid for. Open registers the panel
 * in Plugin.Panel and calls Initialize, which captures the offers, hides the merchant's children
 * through their CanvasGroups and switches off its input. Render then tears down and rebuilds the
 * whole page whenever the pool index or the reviewing flag changes. LateUpdate keeps the page
 * scaled and closes it once the visit or screen is gone. Dismiss puts back every saved CanvasGroup
 * state and destroys the panel; it returns early unless this panel is still Plugin.Panel, so
 * calling it more than once does nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace CaravanCommissions
{
    sealed partial class CommissionPanel : MonoBehaviour
    {
        /// <summary>
        /// Accessors for non-public UICardItem fields looked up by name; the strings must match the
        /// field names exactly.
        /// </summary>
        static readonly AccessTools.FieldRef<UICardItem, string> CardId = AccessTools.FieldRefAccess<UICardItem, string>("m_ItemIdentifier");
        static readonly AccessTools.FieldRef<UICardItem, TextMeshProUGUI> CardDescription = AccessTools.FieldRefAccess<UICardItem, TextMeshProUGUI>("description");
        static readonly AccessTools.FieldRef<UICardItem, TextMeshProUGUI> CardTitle = AccessTools.FieldRefAccess<UICardItem, TextMeshProUGUI>("title");
        /// <summary>
        /// Design size of the desk page in canvas units; FitDesk scales this fixed size rather than
        /// resizing it.
        /// </summary>
        static readonly Vector2 DeskSize = new Vector2(1280, 720);
        /// <summary>
        /// Frame number of the most recent Back call, recorded even when Back ignores the press.
        /// </summary>
        internal static int LastBackFrame = -1;
        /// <summary>
        /// Units of payment material a commission costs; PriceLine and the Pay button both compare
        /// the spendable amount against it.
        /// </summary>
        const int Price = 3;
        /// <summary>
        /// Snapshot of Plugin.Book.items taken at open when an order was pending; non-null switches
        /// the panel to exchange mode, and Pay compares it by reference to detect that the order
        /// changed meanwhile.
        /// </summary>
        string[]? expectedOrder;
        /// <summary>
        /// Text for each captured card, index-aligned with today.
        /// </summary>
        string[]? todayText;
        /// <summary>
        /// Building type whose storage pays for a commission; Spendable and Debit look the building
        /// up by this type.
        /// </summary>
        BuildingType source;
        UIOverlayMerchant merchant = null!;
        Plugin.Visit visit = null!;
        List<Pool> pools = new List<Pool>();
        Item[] today = Array.Empty<Item>();
        ResourceData? material;
        ResourceType materialType;
        /// <summary>
        /// For each hidden merchant child, its CanvasGroup, the alpha it had and whether the group
        /// was added here, so Dismiss can restore the alpha or remove the group.
        /// </summary>
        readonly List<(CanvasGroup group, float alpha, bool added)> hidden = new List<(CanvasGroup, float, bool)>();
        /// <summary>
        /// A text from the merchant screen whose font and sprite asset every new label copies.
        /// </summary>
        TMP_Text? sample;
        CanvasGroup? native;
        bool oldInteractable;
        bool oldRaycasts;
        bool addedGroup;
        Button? nativeButton;
        Button? acceptTemplate;
        Sprite? cardFrame;
        Sprite? cardBanner;
        RectTransform page = null!;
        int index;
        /// <summary>
        /// Frame on which the current page was built; clicks and Back on that frame are ignored, so
        /// the press that opened or rebuilt a page does not also act on the new one.
        /// </summary>
        int enteredFrame;
        bool reviewing;
        TMP_Text? backPrompt;
        Image? backIcon;
        /// <summary>
        /// Control scheme the back prompt was last built for; LateUpdate rebuilds the prompt when
        /// it changes.
        /// </summary>
        string? activeScheme;
        static readonly Color Ink = new Color(.075f, .105f, .13f);
        static readonly Color Paper = new Color32(229, 204, 161, 255);
        bool Exchange => expectedOrder != null;
        /// <summary>
        /// The panel is registered before Initialize runs because Dismiss returns early unless
        /// Plugin.Panel is this panel; that way a throwing Initialize still gets torn down before
        /// the exception is rethrown.
        /// </summary>
        internal static void Open(UIOverlayMerchant merchant, Plugin.Visit visit)
        {
            var panel = new GameObject("Caravan Commissions", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster)).AddComponent<CommissionPanel>();
            try
            {
                Plugin.Panel = panel;
                panel.Initialize(merchant, visit);
            }
            catch
            {
                panel.Dismiss();
                throw;
            }
        }
        void Initialize(UIOverlayMerchant screen, Plugin.Visit current)
        {
            merchant = screen;
            visit = current;
            // Pools the current guest can commission; an empty list disables commissioning and
            // paging.
            pools = Pool.Eligible(visit.Guest);
            expectedOrder = Plugin.Book.Pending ? Plugin.Book.items : null;
            // Keeps at most the first three merchant cards whose identifier passes
            // OfferIds.Available.
            var cards = screen.GetComponentsInChildren<UICardItem>().Where(c => OfferIds.Available(CardId(c), Pool.Identify)).Take(3).ToArray();
            today = cards.Select(c => AddressablesManager.Instance.GetItem(CardId(c))).ToArray();
            // Offer text is taken now from the live card labels and Plugin.CardPrices, before the
            // merchant children are hidden.
            todayText = cards.Select(ImmediateOfferText).ToArray();
            RefreshMaterial();
            sample = screen.GetComponentInChildren<TMP_Text>(true);
            var canvas = GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Canvas sorting order is a 16-bit value, so one below its maximum puts the panel
            // above nearly every other canvas.
            canvas.sortingOrder = short.MaxValue - 1;
            nativeButton = screen.transform.Find("Panel/Buttons/Minimize/Button")?.GetComponent<Button>();
            // Borrows the buy button from the OverlayMessage resource to style primary buttons;
            // any missing step leaves it null and Control falls back to nativeButton.
            acceptTemplate = Resources.Load<GameObject>("UI/OverlayMessage")?.transform.Find("Buttons/BuyButton")?.GetComponent<Button>();
            // With no captured card, the card prefab comes from DeliveryCards so the frame and
            // banner sprites can still be found.
            var cardPrefab = cards.FirstOrDefault()?.gameObject ?? DeliveryCards.ItemCardPrefab(screen);
            var cardImages = cardPrefab == null ? Array.Empty<Image>() : cardPrefab.GetComponentsInChildren<Image>(true);
            cardFrame = cardImages.FirstOrDefault(image => image.name == "Card" && image.sprite != null)?.sprite;
            cardBanner = cardImages.FirstOrDefault(image => image.name == "Banner" && image.sprite != null)?.sprite;
            // A transparent image stretched over the whole panel catches raycasts so pointer
            // clicks cannot reach the merchant screen underneath.
            Box("Input shield", transform, 0, 0, 1, 1).gameObject.AddComponent<Image>().color = Color.clear;
            // Every child except the one named "Image" is made invisible with alpha 0, adding a
            // CanvasGroup where none exists.
            foreach (Transform child in merchant.transform)
                if (child.name != "Image")
                {
                    var group = child.GetComponent<CanvasGroup>();
                    var added = group == null;
                    if (added) group = child.gameObject.AddComponent<CanvasGroup>();
                    hidden.Add((group, group.alpha, added));
                    group.alpha = 0;
                }
            native = merchant.GetComponent<CanvasGroup>();
            addedGroup = native == null;
            if (addedGroup) native = merchant.gameObject.AddComponent<CanvasGroup>();
            oldInteractable = native.interactable;
            oldRaycasts = native.blocksRaycasts;
            // The merchant stays drawn behind the panel but cannot be clicked or navigated until
            // Dismiss restores both flags.
            native.interactable = native.blocksRaycasts = false;
            Render();
        }
        internal bool OwnsCurrentScreen => Plugin.IsCurrent(merchant);
        /// <summary>
        /// Closes as soon as the merchant is no longer the current screen or the visit is
        /// unavailable. It rescales every frame so the page follows resolution changes. It copies
        /// the EventSystem selection into GamepadManager when that selection is inside the panel.
        /// </summary>
        void LateUpdate()
        {
            if (!OwnsCurrentScreen || !visit.Available) { Dismiss(); return; }
            FitDesk();
            var selected = EventSystem.current?.currentSelectedGameObject;
            if (selected != null && selected.transform.IsChildOf(transform) && GamepadManager.Instance.GetGameObjectToSelect() != selected)
                GamepadManager.Instance.SetGameObjectToSelect(selected, true);
            var scheme = GamepadManager.Instance.GetCurrentControlScheme();
            if (activeScheme != scheme) RefreshPrompts(scheme);
        }
        /// <summary>
        /// Anchors are fractions of the parent and offsets are zeroed, so the rect exactly fills
        /// its anchor box; equal anchors such as .5,.5,.5,.5 give a zero-size point that callers
        /// then size with sizeDelta.
        /// </summary>
        static RectTransform Box(string name, Transform parent, float left, float bottom, float right, float top)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchorMin = new Vector2(left, bottom);
            rect.anchorMax = new Vector2(right, top);
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            return rect;
        }
        /// <summary>
        /// Example: an area of 1920x1080 with UI scaling 1 gives displayFit 1.5, actionsHeight
        /// min(88, 194.4) = 88 and marginHeight min(56, 97.2) = 56. constrainedHeight is
        /// (1080-88-56)/720 = 1.3, so the scale is min(1.05, 1.3, 1.44) = 1.05. The page shifts by
        /// (56-88)/2 = -16, down toward the action space.
        /// </summary>
        void FitDesk()
        {
            var area = ((RectTransform)transform).rect.size;
            var displayFit = Mathf.Min(area.x / DeskSize.x, area.y / DeskSize.y);
            var ui = SettingsManager.Instance.GetUIScaling();
            var actionsHeight = Mathf.Min(88 * ui, area.y * .18f), marginHeight = Mathf.Min(56, area.y * .09f);
            var constrainedHeight = (area.y - actionsHeight - marginHeight) / DeskSize.y;
            page.localScale = Vector3.one * Mathf.Min(displayFit * .7f * ui, constrainedHeight, displayFit * .96f);
            page.anchoredPosition = new Vector2(0, (marginHeight - actionsHeight) * .5f);
        }
        /// <summary>
        /// Sliced drawing is only set when a sprite exists; without one the image is a flat color
        /// block.
        /// </summary>
        static Image Surface(RectTransform rect, Sprite? sprite, Color color)
        {
            var graphic = rect.gameObject.AddComponent<Image>();
            graphic.sprite = sprite;
            if (sprite != null) graphic.type = Image.Type.Sliced;
            graphic.color = color;
            return graphic;
        }
        /// <summary>
        /// Text auto-sizes between 12 and maxSize to fit its box, and raycastTarget is off so
        /// labels inside buttons never block their clicks.
        /// </summary>
        TMP_Text Label(string name, RectTransform parent, string value, float left, float bottom, float right, float top, int maxSize, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
        {
            var text = Box(name, parent, left, bottom, right, top).gameObject.AddComponent<TextMeshProUGUI>();
            if (sample != null)
            {
                text.font = sample.font;
                text.spriteAsset = sample.spriteAsset;
            }
            text.enableAutoSizing = true;
            text.fontSizeMin = 12;
            text.fontSizeMax = maxSize;
            text.alignment = alignment;
            text.raycastTarget = false;
            text.color = Ink;
            text.text = value;
            return text;
        }
        /// <summary>
        /// Prefers the card's displayed title and description, falling back to the item's own;
        /// costs stays null when the card has no recorded price.
        /// </summary>
        static string ImmediateOfferText(UICardItem card)
        {
            Plugin.CardPrices.TryGetValue(card, out var costs);
            var item = AddressablesManager.Instance.GetItem(CardId(card));
            return OfferText(CardTitle(card)?.text ?? item.GetTitle(), CardDescription(card)?.text ?? item.GetDescription(), costs);
        }
        /// <summary>
        /// Only the first cost is shown. Example: title "Sword" with a first cost of 5 of a
        /// resource named "Gold" becomes "&lt;b&gt;Sword (5 Gold)&lt;/b&gt;" followed by the
        /// description on the next line.
        /// </summary>
        internal static string OfferText(string title, string description, ResourceAmount[]? costs = null)
        {
            if (costs != null && costs.Length > 0)
            {
                var cost = costs[0];
                var data = RaceManager.Instance.GetResourceData(cost.type);
                title += $" ({cost.amount} {data?.GetName() ?? cost.type.ToString()})";
            }
            return $"<b>{title}</b>\n{description}";
        }
        /// <summary>
        /// Rows run down from .77 in steps of .227, so three items start at .77, .543 and .316. A
        /// null item leaves its row empty instead of closing the gap. nativeText is indexed like
        /// items and must be at least as long. With paging, the title is narrowed to leave room for
        /// the arrows, which are parented to the returned banner.
        /// </summary>
        RectTransform Column(string title, Item[] items, float left, float right, string[]? nativeText = null, bool paging = false)
        {
            var card = Box("Offer card", page, left, .27f, right, .785f);
            Surface(card, cardFrame, cardFrame != null ? Color.white : Paper).pixelsPerUnitMultiplier = 4;
            var header = Box("Banner", card, .008f, .773f, .992f, .974f);
            Surface(header, cardBanner, cardBanner != null ? Color.white : (Color)new Color32(132, 57, 49, 255)).pixelsPerUnitMultiplier = 4;
            Label("Pool", header, title, paging ? .16f : .05f, .14f, paging ? .84f : .95f, .9f, 30, TextAlignmentOptions.Center).color = Color.white;
            for (var i = 0; i < items.Length; i++)
            {
                var top = .77f - i * .227f;
                var item = items[i];
                if (item == null) continue;
                var icon = Box("Item icon", card, .062f, top - .175f, .155f, top - .01f).gameObject.AddComponent<Image>();
                icon.sprite = item.GetIcon();
                icon.preserveAspect = true;
                icon.raycastTarget = false;
                Label("Item", card, nativeText == null ? OfferText(item.GetTitle(), item.GetDescription()) : nativeText[i], .18f, top - .215f, .944f, top, 23, TextAlignmentOptions.Left);
            }
            return header;
        }
        /// <summary>
        /// Labels are zero-width points at the row's middle; the horizontal layout controls their
        /// width while their height stays at 43.
        /// </summary>
        void PriceLine(int owned, float left, float right)
        {
            var row = Box("Commission price", page, left, .194f, right, .257f);
            void Text(string id, string value, Color color)
            {
                var text = Label(id, row, value, 0, .5f, 0, .5f, 26, TextAlignmentOptions.Center);
                text.rectTransform.sizeDelta = new Vector2(0, 43);
                text.color = color;
            }
            var horizontal = row.gameObject.AddComponent<HorizontalLayoutGroup>();
            horizontal.childAlignment = TextAnchor.MiddleCenter;
            horizontal.childControlWidth = true;
            horizontal.childForceExpandWidth = horizontal.childForceExpandHeight = horizontal.childControlHeight = false;
            horizontal.spacing = 20;
            // Exchange orders, a missing pool and a missing material each replace the price with a
            // single explanatory message.
            if (Exchange || pools.Count == 0 || material == null)
            {
                Text("Cost", Exchange ? "Already paid" : pools.Count == 0 ? "No complete pool to commission this visit" : "No payment material available", Color.white);
                return;
            }
            if (material.icon != null)
            {
                var icon = Box("Payment material", row, 0, .5f, 0, .5f);
                icon.sizeDelta = new Vector2(32, 32);
                var image = icon.gameObject.AddComponent<Image>();
                image.sprite = material.icon;
                image.preserveAspect = true;
                image.raycastTarget = false;
                icon.gameObject.AddComponent<LayoutElement>().preferredWidth = 32;
            }
            Text("Cost", $"Pay now: {Price} {material.GetName()}", Color.white);
            // Example: owning 1 unit shows "need 2 more" in amber; owning 3 or more shows plain
            // white stock.
            Text("Stock", owned < Price ? $"In stock: {owned} (need {Price - owned} more)" : $"In stock: {owned}", owned < Price ? (Color)new Color32(255, 209, 134, 255) : Color.white);
        }
        void Render(string? focus = null)
        {
            // The old page is deactivated before Destroy because Destroy only takes effect at the
            // end of the frame, and the old page would otherwise still draw and take input beside
            // the new one.
            if (page != null) { page.gameObject.SetActive(false); Destroy(page.gameObject); }
            page = Box("Order desk", transform, .5f, .5f, .5f, .5f);
            page.sizeDelta = DeskSize;
            FitDesk();
            enteredFrame = Time.frameCount;
            // index is kept within range by Cycle and by the clamp in Pay.
            var pool = pools.Count == 0 ? null : pools[index];
            var spendable = Spendable();
            Label("Heading", page, reviewing ? "Confirm Commission" : "Caravan Commissions", .06f, .89f, .94f, .98f, 40, TextAlignmentOptions.Center).color = Color.white;
            var status = Exchange ? "A promised item is unavailable. Keep your order, or exchange it for a future visit." : "Take one item today, or reserve a choice for the next item caravan.";
            // The confirmation wording depends on mode: closing a paid order with no pool,
            // exchanging for a pool, or paying to give up today's pick.
            if (reviewing) status = Exchange ? pool == null ? "Close this order without an item or a refund?" : "Replace your paid order with these choices at no extra cost?" : "Give up today's pick to choose one of these items at the next caravan?";
            Label("Terms", page, status, .04f, .806f, .96f, .887f, 26, TextAlignmentOptions.Center).color = Color.white;
            var next = pool == null ? "No Eligible Pool" : pool.Title + " (Next Caravan)";
            var futures = pool?.Items ?? Array.Empty<Item>();
            if (reviewing)
            {
                // In exchange mode with no pool, the review shows the remaining paid choices being
                // given up instead of a pool.
                if (Exchange && pool == null) Column("Remaining Paid Choices", today, .256f, .744f, todayText);
                else Column(next, futures, .256f, .744f);
                PriceLine(spendable, .23f, .77f);
                // Exchanges cost nothing and are always enabled; a new commission needs a material
                // and at least Price spendable units.
                var resolve = ActionButton(Exchange ? pool == null ? "Close Paid Order" : "Exchange for Free" : "Pay and Commission", .37f, .63f, Pay, true, Exchange || (material != null && spendable >= Price));
                var back = BackButton();
                // With only two buttons, every direction leads to the other one; Navigate drops it
                // if it is not interactable.
                Navigate(resolve, back, back, back, back);
                Navigate(back, resolve, resolve, resolve, resolve);
                // Focus goes to the resolve button only when it can be pressed and does not close
                // a paid order; otherwise it goes to Back, so the destructive choice is never
                // preselected.
                Focus(resolve.interactable && (!Exchange || pool != null) ? resolve.gameObject : back.gameObject);
            }
            else
            {
                Column(Exchange ? "Remaining Paid Choices" : "Choose One Today", today, .028f, .484f, todayText);
                var paging = pools.Count > 1;
                var futureColumn = Column(next, futures, .516f, .972f, null, paging);
                PriceLine(spendable, .513f, .975f);
                var back = ActionButton(Exchange ? "Back to Delivery" : "Today's Items", .156f, .356f, ReturnToItems, false, true);
                // Reviewing is allowed for any exchange, or when an eligible pool exists.
                var resolve = ActionButton(Exchange && pool == null ? "Close Paid Order" : "Review Order", .634f, .854f, () => { reviewing = true; Render(); }, true, Exchange || pool != null);
                Button? previous = null, following = null;
                if (paging)
                {
                    previous = Control("Previous Pool", "<", Box("Previous", futureColumn, .024f, .2f, .131f, .8f), () => Cycle(-1));
                    following = Control("Next Pool", ">", Box("Next", futureColumn, .869f, .2f, .976f, .8f), () => Cycle(1));
                }
                var leave = Control("Leave Caravan", "Leave Caravan", Box("Leave", page, .028f, .003f, .181f, .059f), Leave, quiet: true);
                var backup = BackButton();
                // Landing button for moves from the arrows and the bottom row: Review when it is
                // enabled, otherwise the return button.
                var entry = resolve.interactable ? resolve : back;
                // The action row holds back and resolve, the pool arrows sit in the future
                // column's banner above them, and Leave and the return button lie along the bottom
                // edge.
                Navigate(back, previous, leave, null, resolve);
                Navigate(resolve, following, backup, back, null);
                Navigate(previous, null, entry, following, following);
                Navigate(following, null, entry, previous, previous);
                Navigate(leave, back, null, null, backup);
                Navigate(backup, entry, null, leave, null);
                // After Cycle, the arrow that was pressed keeps focus across the rebuild; any
                // other case, or a missing arrow, falls back to entry.
                Focus(((focus == "Previous Pool" ? previous : focus == "Next Pool" ? following : entry) ?? entry).gameObject);
            }
            // Requires backIcon and backPrompt, which BackButton creates in both branches above.
            RefreshPrompts(GamepadManager.Instance.GetCurrentControlScheme());
        }
        /// <summary>
        /// The caption is empty so Control adds no label; the icon and prompt text are filled in by
        /// RefreshPrompts.
        /// </summary>
        Button BackButton()
        {
            var rect = Box("Return", page, .844f, .002f, .972f, .065f);
            var back = Control(reviewing ? "Back to Pool" : "Back", "", rect, Back, quiet: true);
            backIcon = Box("Button prompt", rect, .1f, .16f, .34f, .84f).gameObject.AddComponent<Image>();
            backIcon.preserveAspect = true;
            backIcon.raycastTarget = false;
            backPrompt = Label("Back prompt", rect, "", .37f, .06f, .95f, .94f, 22, TextAlignmentOptions.Left);
            backPrompt.color = Color.white;
            return back;
        }
        /// <summary>
        /// The cancel action comes from the player's "UI/Cancel" action, falling back to the UI
        /// input module's cancel. With an icon, the text shrinks to the right part and aligns
        /// right; without one it spans the button. Trim leaves just "Back" when no binding text
        /// exists.
        /// </summary>
        void RefreshPrompts(string scheme)
        {
            activeScheme = scheme;
            var module = EventSystem.current?.currentInputModule as InputSystemUIInputModule;
            var cancel = GamepadManager.Instance.GetPlayerInput()?.actions?.FindAction("UI/Cancel") ?? module?.cancel?.action;
            var path = Binding(cancel, backIcon!, scheme);
            backPrompt!.rectTransform.anchorMin = new Vector2(backIcon!.enabled ? .37f : .04f, .06f);
            backPrompt.alignment = backIcon.enabled ? TextAlignmentOptions.Right : TextAlignmentOptions.Left;
            backPrompt.text = $"{path}  Back".Trim();
        }
        /// <summary>
        /// For KeyboardMouse the first bound key's name is shown and the icon hidden. Other schemes
        /// look up the scheme's binding and its prompt sprite. Text is returned only when a binding
        /// exists but has no sprite; otherwise an empty string, leaving any icon to speak for
        /// itself.
        /// </summary>
        static string Binding(InputAction? action, Image image, string scheme)
        {
            if (scheme == "KeyboardMouse" && action != null && action.controls.OfType<KeyControl>().FirstOrDefault() is { } key)
            {
                image.enabled = false;
                return key.displayName;
            }
            var binding = action == null || string.IsNullOrEmpty(scheme) ? -1 : action.GetBindingIndex(scheme);
            var sprite = binding < 0 ? null : GamepadManager.Instance.GetButtonPrompt(action!.bindings[binding].effectivePath, false);
            image.sprite = sprite;
            image.enabled = sprite != null;
            return binding < 0 || sprite != null ? "" : action!.GetBindingDisplayString(binding);
        }
        /// <summary>
        /// Adding pools.Count keeps the dividend non-negative, because C# remainder keeps the sign.
        /// Example: three pools, index 0, step -1 gives (0-1+3)%3 = 2. Only reached through the
        /// paging arrows, which exist when there are at least two pools.
        /// </summary>
        void Cycle(int step)
        {
            index = (index + step + pools.Count) % pools.Count;
            Render(step < 0 ? "Previous Pool" : "Next Pool");
        }
        /// <summary>
        /// All action buttons share the same vertical band, .105 to .183 of the page.
        /// </summary>
        Button ActionButton(string name, float left, float right, Action click, bool primary = false, bool enabled = true) =>
            Control(name, name, Box(name, page, left, .105f, right, .183f), click, primary, enabled);
        /// <summary>
        /// A primary button copies the accept template when it was loaded, otherwise the merchant's
        /// native button; quiet buttons use a dark fill and a larger sprite multiplier.
        /// </summary>
        Button Control(string name, string caption, RectTransform rect, Action click, bool primary = false, bool enabled = true, bool quiet = false)
        {
            rect.name = name;
            var template = primary && acceptTemplate != null ? acceptTemplate : nativeButton;
            var image = null as Image ?? template?.targetGraphic as Image;
            var graphic = Surface(rect, image?.sprite, quiet ? (Color)new Color32(29, 28, 32, 245) : image != null ? image.color : Color.white);
            if (image != null) graphic.pixelsPerUnitMultiplier = image.pixelsPerUnitMultiplier * (quiet ? 2 : 1.5f);
            var button = rect.gameObject.AddComponent<Button>();
            button.targetGraphic = graphic;
            if (template != null)
            {
                button.colors = template.colors;
                button.spriteState = template.spriteState;
                // Sprite-swap transitions are not copied, so the button keeps its own default
                // transition in that case.
                if (template.transition != Selectable.Transition.SpriteSwap) button.transition = template.transition;
            }
            if (primary)
            {
                button.transition = Selectable.Transition.ColorTint;
                graphic.color = Color.white;
                var colors = button.colors;
                colors.normalColor = new Color32(255, 228, 166, 255);
                colors.highlightedColor = colors.selectedColor = new Color32(255, 196, 80, 255);
                colors.pressedColor = new Color32(235, 157, 65, 255);
                colors.disabledColor = new Color32(167, 167, 167, 180);
                colors.colorMultiplier = 1;
                button.colors = colors;
            }
            button.interactable = enabled;
            // Clicks are dropped on the frame the page was built and once the visit is no longer
            // available.
            button.onClick.AddListener(() => { if (Time.frameCount != enteredFrame && visit.Available) click(); });
            // The focus border is a hidden copy of the button's anchors grown by 3 units on each
            // side. Taking the button's sibling index places it just before the button, so it
            // draws underneath. PanelInput receives it together with the owning panel.
            var border = Box("Focus", rect.parent, rect.anchorMin.x, rect.anchorMin.y, rect.anchorMax.x, rect.anchorMax.y);
            border.offsetMin = rect.offsetMin - new Vector2(3, 3);
            border.offsetMax = rect.offsetMax + new Vector2(3, 3);
            border.SetSiblingIndex(rect.GetSiblingIndex());
            border.gameObject.AddComponent<Image>().raycastTarget = false;
            border.gameObject.SetActive(false);
            var input = rect.gameObject.AddComponent<PanelInput>();
            input.Owner = this;
            input.FocusBorder = border.gameObject;
            if (caption.Length > 0) Label("Label", rect, caption, .025f, .03f, .975f, .97f, quiet ? 20 : 24, TextAlignmentOptions.Center).color = quiet ? Color.white : Ink;
            return button;
        }
        /// <summary>
        /// Navigation is explicit; targets that are null or not interactable become null, so focus
        /// never moves onto a disabled button.
        /// </summary>
        static void Navigate(Button? button, Button? up, Button? down, Button? left, Button? right)
        {
            if (button == null) return;
            button.navigation = new Navigation
            {
                mode = Navigation.Mode.Explicit,
                selectOnUp = up != null && up.interactable ? up : null,
                selectOnDown = down != null && down.interactable ? down : null,
                selectOnLeft = left != null && left.interactable ? left : null,
                selectOnRight = right != null && right.interactable ? right : null
            };
        }
        /// <summary>
        /// Sets both GamepadManager's selection and the EventSystem's, skipping the second when it
        /// already matches.
        /// </summary>
        internal static void Focus(GameObject target)
        {
            GamepadManager.Instance.SetGameObjectToSelect(target, true);
            if (EventSystem.current != null && EventSystem.current.currentSelectedGameObject != target)
                EventSystem.current.SetSelectedGameObject(target);
        }
        /// <summary>
        /// On the frame a page was built the press is only recorded. Otherwise it leaves the review
        /// step, or closes the panel from the main page.
        /// </summary>
        internal void Back()
        {
            LastBackFrame = Time.frameCount;
            if (Time.frameCount == enteredFrame) return;
            if (reviewing) { reviewing = false; Render(); }
            else Dismiss();
        }
        void Pay()
        {
            if (!visit.Available) { Dismiss(); return; }
            var pool = pools.Count == 0 ? null : pools[index];
            // same holds only if every id of the pool is still available now, not just when the
            // page was drawn.
            var same = pool != null && pool.Ids.All(id => OfferIds.Available(id, Pool.Identify));
            bool committed;
            // Closing with no pool requires the book to still hold the very array captured at
            // open, Plugin.Missing to be true and Finish to succeed; exchanging requires same and
            // a successful Book.Exchange.
            if (Exchange)
                committed = pool == null ? Plugin.Book.items == expectedOrder && Plugin.Missing && Plugin.Book.Finish(visit.Day, visit.Number, true) : same && Plugin.Book.Exchange(visit.Day, visit.Number, expectedOrder!, pool.Title, pool.Ids, Pool.Identify);
            else
            {
                var expectedType = materialType;
                var expectedSource = source;
                // Material is re-read so the payment is refused if its type or paying building
                // changed since the page was drawn.
                RefreshMaterial();
                committed = same && material != null && materialType == expectedType && source == expectedSource && Plugin.Book.Place(visit.Day, visit.Number, pool!.Title, pool.Ids, Debit);
            }
            // On failure the pools are recomputed and index clamped, e.g. three pools shrinking to
            // one with index 2 gives min(2, 0) = 0, and an empty list also gives 0; the main page
            // is then rebuilt.
            if (!committed) { pools = Pool.Eligible(visit.Guest); index = Math.Min(index, Math.Max(0, pools.Count - 1)); reviewing = false; Render(); return; }
            // Only a paid commission changed stock, so only then are resource listeners told.
            if (!Exchange) ResourceManager.Instance.ResourceAmountChanged(materialType);
            Dismiss();
            OverlayManager.Instance.Confirm();
        }
        /// <summary>
        /// Counts payment units in the source building's storage; with no such building it falls
        /// back to the starting resources entry, or 0 when that has none.
        /// </summary>
        int Spendable()
        {
            if (material == null) return 0;
            var building = CityManager.Instance.GetBuilding(source);
            if (building != null) return CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(), material.type).Length;
            return ResourceManager.Instance.GetStartingResourcesDictionary().TryGetValue(material.type, out var starting) ? starting : 0;
        }
        /// <summary>
        /// Takes payment from the same place Spendable counts: the building's storage through its
        /// take and add callbacks, or else the starting resources.
        /// </summary>
        bool Debit()
        {
            var resources = ResourceManager.Instance;
            if (CityManager.Instance.GetBuilding(source) is { } building)
            {
                var units = CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(), material!.type);
                return CommissionPayment.Take(units, building.GetStorage(), id => building.TakeResourcePacket(id, false), packet => building.AddResourcePacket(packet, false));
            }
            return CommissionPayment.TakeStarting(resources.GetStartingResourcesDictionary(), material!.type);
        }
        /// <summary>
        /// After closing, focus moves to the first merchant card button that is active, enabled and
        /// interactable, if any.
        /// </summary>
        void ReturnToItems()
        {
            Dismiss();
            var button = merchant.GetComponentsInChildren<UICardItem>().Select(card => card.GetCardButton()).FirstOrDefault(button => button != null && button.isActiveAndEnabled && button.IsInteractable());
            if (button != null) Focus(button.gameObject);
        }
        void Leave()
        {
            Dismiss();
            Plugin.Leave(merchant, visit);
        }
        internal void Dismiss()
        {
            // Only the registered panel restores state, which makes repeat calls harmless.
            if (Plugin.Panel != this) return;
            Plugin.Panel = null;
            if (native != null)
            {
                native.interactable = oldInteractable;
                native.blocksRaycasts = oldRaycasts;
                if (addedGroup) Destroy(native);
            }
            // Groups whose objects were destroyed meanwhile are skipped; the others get their
            // alpha back, and those added here are removed.
            foreach (var (group, alpha, added) in hidden)
            {
                if (group == null) continue;
                group.alpha = alpha;
                if (added) Destroy(group);
            }
            // Deactivated at once because the Destroy below is deferred to the end of the frame.
            gameObject.SetActive(false);
            // Focus is handed to the merchant's Cancel button only while that screen is still
            // current.
            var button = OwnsCurrentScreen ? merchant.transform.Find("Panel/Buttons/Cancel/Button") : null;
            if (button != null) Focus(button.gameObject);
            Destroy(gameObject);
        }
    }
}
