/*
 * Replaces a merchant screen with a custom order desk for commissioning an item pool at the next
 * caravan visit. Open builds a high-priority overlay canvas, and Initialize records the eligible
 * pools and up to three of today's cards with their prices, then fades the host screen's children
 * and turns off its input. Render rebuilds the whole page whenever the pool index or review mode
 * changes. LateUpdate keeps the layout fitted and closes the panel once the host screen or visit
 * lapses. Pay rechecks everything before it places, exchanges or closes an order through
 * Plugin.Book, and Dismiss puts back the saved host state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;

namespace CaravanCommissions;

internal sealed partial class CommissionPanel : MonoBehaviour
{
    /// <summary>
    /// Units of the chosen material a new commission costs; Spendable is compared against it to
    /// enable paying, and the texts show it.
    /// </summary>
    private const int Price = 3;
    /// <summary>
    /// Harmony field reference that reads each card's private m_ItemIdentifier, used to filter
    /// cards and look up their items.
    /// </summary>
    private static readonly AccessTools.FieldRef<UICardItem, string> CardId = AccessTools.FieldRefAccess<UICardItem, string>("m_ItemIdentifier");
    private static readonly Vector2 DeskSize = new Vector2(1280f, 720f);
    private static readonly Color Ink = new Color(0.075f, 0.105f, 0.13f);
    private static readonly Color Paper = new Color32(0xe5, 0xcc, 0xa1, 0xff);
    /// <summary>
    /// One entry per faded host child: its group, its alpha before fading, and whether that group
    /// was added here, so Dismiss can restore the alpha and destroy only the groups it created.
    /// </summary>
    private readonly List<(CanvasGroup group, float alpha, bool added)> hidden = new List<(CanvasGroup, float, bool)>();
    private readonly List<Button> buttons = new List<Button>();
    /// <summary>
    /// expectedOrder snapshots the pending book items, and a non-null value is what Exchange means;
    /// Pay compares it by reference with Plugin.Book.items to make sure the order was not replaced
    /// meanwhile.
    /// </summary>
    private string[] expectedOrder, todayPrices;
    private BuildingType source;
    private UIOverlayMerchant merchant;
    private Plugin.Visit visit;
    private List<Pool> pools;
    private Item[] today;
    private ResourceData material;
    private ResourceType materialType;
    private TMP_Text sample;
    private CanvasGroup native;
    private bool oldInteractable, oldRaycasts;
    private bool addedGroup;
    private Button nativeButton;
    private Sprite cardFrame, cardBanner;
    private RectTransform page;
    private int index;
    /// <summary>
    /// Frame on which the current page was built; clicks and Back on that same frame are ignored so
    /// the input that opened or rebuilt the page cannot also trigger the new one.
    /// </summary>
    private int enteredFrame;
    /// <summary>
    /// Stamped by every Back call, even an ignored one; static so it outlives the panel.
    /// </summary>
    internal static int LastBackFrame = -1;
    private bool reviewing;
    private TMP_Text backPrompt;
    private Image backIcon;
    private string activeScheme;
    private bool Exchange => expectedOrder != null;

    /// <summary>
    /// Plugin.Panel is set before Initialize because Dismiss does nothing unless this panel is
    /// registered; if setup throws, the cleanup therefore really runs before the exception is
    /// rethrown.
    /// </summary>
    internal static void Open(UIOverlayMerchant merchant, Plugin.Visit visit)
    {
        GameObject gameObject = new GameObject("Caravan Commissions", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
        CommissionPanel panel = gameObject.AddComponent<CommissionPanel>();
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

    private void Initialize(UIOverlayMerchant screen, Plugin.Visit current)
    {
        this.merchant = screen; this.visit = current;
        pools = Pool.Eligible(visit.Guest);
        expectedOrder = Plugin.Book.Pending ? Plugin.Book.items : null;
        // Keeps only cards whose identifier OfferIds.Available accepts, at most three in hierarchy
        // order; today and todayPrices stay parallel to this array.
        var cards = screen.GetComponentsInChildren<UICardItem>().Where(c => OfferIds.Available(CardId(c), Pool.Identify)).Take(3).ToArray();
        today = cards.Select(c => AddressablesManager.Instance.GetItem(CardId(c))).ToArray();
        // Each card's costs are joined as, for example, "2 X + 5 Y", falling back to the enum name
        // when resource data or its name is missing; a card with no recorded prices gets an empty
        // string, which Column leaves out.
        todayPrices = cards.Select(c => Plugin.CardPrices.TryGetValue(c, out ResourceAmount[] costs) ? string.Join(" + ", costs.Select(cost => cost.amount + " " + (RaceManager.Instance.GetResourceData(cost.type)?.GetName() ?? cost.type.ToString()))) : "").ToArray();
        RefreshMaterial();
        sample = screen.GetComponentInChildren<TMP_Text>(true);
        Canvas canvas = GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        canvas.sortingOrder = 32766;
        nativeButton = screen.transform.Find("Panel/Buttons/Minimize/Button")?.GetComponent<Button>();
        // Card art comes from the first kept card or a fallback prefab; if neither yields Card or
        // Banner sprites, Column draws flat colours instead.
        GameObject cardPrefab = cards.FirstOrDefault()?.gameObject ?? DeliveryCards.ItemCardPrefab(screen);
        Image[] cardImages = cardPrefab == null ? Array.Empty<Image>() : cardPrefab.GetComponentsInChildren<Image>(true);
        cardFrame = cardImages.FirstOrDefault(image => image.name == "Card" && image.sprite != null)?.sprite;
        cardBanner = cardImages.FirstOrDefault(image => image.name == "Banner" && image.sprite != null)?.sprite;
        // Full-screen transparent image so this canvas's raycaster catches pointer input across
        // the whole screen.
        Image shield = Box("Input shield", transform, 0, 0, 1, 1).gameObject.AddComponent<Image>();
        shield.color = Color.clear;
        // Every host child except the one named Image is hidden by alpha only, and its previous
        // alpha is recorded first.
        foreach (Transform child in screen.transform) if (child.name != "Image")
        {
            CanvasGroup group = child.GetComponent<CanvasGroup>();
            bool added = group == null;
            if (added) group = child.gameObject.AddComponent<CanvasGroup>();
            hidden.Add((group, group.alpha, added));
            group.alpha = 0;
        }
        native = screen.GetComponent<CanvasGroup>();
        addedGroup = native == null;
        if (addedGroup) native = screen.gameObject.AddComponent<CanvasGroup>();
        // The host group's flags are saved before being cleared so Dismiss can hand input back
        // unchanged.
        oldInteractable = native.interactable; oldRaycasts = native.blocksRaycasts;
        native.interactable = native.blocksRaycasts = false;
        // Must run last: it needs pools, material and card sprites, and it creates the page that
        // FitDesk in LateUpdate relies on.
        Render(0);
    }

    internal bool OwnsCurrentScreen => Plugin.IsCurrent(merchant);
    private void LateUpdate()
    {
        // The panel closes itself as soon as the merchant screen is no longer current or the visit
        // ends.
        if (!OwnsCurrentScreen || !visit.Available) { Dismiss(); return; }
        FitDesk();
        GameObject selected = UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject;
        // Mirrors a selection inside this panel into GamepadManager so both agree on the focused
        // button.
        if (selected != null && selected.transform.IsChildOf(transform) && GamepadManager.Instance.GetGameObjectToSelect() != selected)
            GamepadManager.Instance.SetGameObjectToSelect(selected, true);
        string scheme = GamepadManager.Instance.GetCurrentControlScheme();
        // Prompts are rebuilt only when the control scheme changes.
        if (activeScheme != scheme) RefreshPrompts(scheme);
    }

    private static RectTransform Box(string name, Transform parent, float left, float bottom, float right, float top)
    {
        RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = new Vector2(left, bottom);
        rect.anchorMax = new Vector2(right, top);
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// With a 1920x1080 canvas and scaling 1: fit is 1.5, the gutters are 88 and 56, vertical is
    /// (1080 - 144) / 720 = 1.3, so the scale is min(1.05, 1.3, 1.44) = 1.05 and the page shifts
    /// down by (56 - 88) / 2 = -16.
    /// </summary>
    private void FitDesk()
    {
        Vector2 size = ((RectTransform)transform).rect.size;
        float fit = Mathf.Min(size.x / DeskSize.x, size.y / DeskSize.y);
        // Use the host menu's authored scale when it fits, while preserving comfortable gutters.
        float authored = SettingsManager.Instance.GetUIScaling();
        float topGutter = Mathf.Min(88 * authored, size.y * 0.18f);
        float bottomGutter = Mathf.Min(56, size.y * 0.09f);
        float vertical = (size.y - topGutter - bottomGutter) / DeskSize.y;
        page.localScale = Vector3.one * Mathf.Min(fit * 0.7f * authored, vertical, fit * 0.96f);
        page.anchoredPosition = new Vector2(0, (bottomGutter - topGutter) * 0.5f);
    }

    private static Image Surface(RectTransform rect, Sprite sprite, Color color)
    {
        Image image = rect.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        if (sprite != null) image.type = Image.Type.Sliced;
        image.color = color;
        return image;
    }

    private TMP_Text Label(string name, RectTransform parent, string value, float left, float bottom, float right, float top, int maxSize, TextAlignmentOptions alignment = TextAlignmentOptions.Left)
    {
        TextMeshProUGUI label = Box(name, parent, left, bottom, right, top).gameObject.AddComponent<TextMeshProUGUI>();
        if (sample != null) { label.font = sample.font; label.spriteAsset = sample.spriteAsset; }
        label.enableAutoSizing = true; label.fontSizeMin = 12; label.fontSizeMax = maxSize;
        label.alignment = alignment; label.raycastTarget = false; label.color = Ink; label.text = value;
        return label;
    }

    private void Column(string title, Item[] items, float left, float right, string[] prices = null)
    {
        RectTransform column = Box("Offer card", page, left, 0.234f, right, 0.773f);
        // When the game card art resolves, preserve its complete paper/banner
        // proportions. The fallback is only for resource absence.
        Surface(column, cardFrame, cardFrame != null ? Color.white : Paper).pixelsPerUnitMultiplier = 4;
        RectTransform banner = Box("Banner", column, 0.008f, 0.773f, 0.992f, 0.974f);
        Surface(banner, cardBanner, cardBanner != null ? Color.white : (Color)new Color32(0x84, 0x39, 0x31, 0xff)).pixelsPerUnitMultiplier = 4;
        Label("Pool", banner, title, 0.05f, 0.14f, 0.95f, 0.9f, 30, TextAlignmentOptions.Center).color = Color.white;
        // Rows step down by 0.227 from 0.77, giving tops of 0.77, 0.543 and 0.316 for three items;
        // a null item leaves its slot empty without moving later rows.
        for (int i = 0; i < items.Length; i++)
        {
            float top = 0.77f - i * 0.227f;
            Item item = items[i];
            if (item == null) continue;
            Image icon = Box("Item icon", column, 0.062f, top - 0.175f, 0.155f, top - 0.01f).gameObject.AddComponent<Image>();
            icon.sprite = item.GetIcon();
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // prices, when given, must have at least as many entries as items; todayPrices is
            // built from the same cards as today, so it does.
            Label("Item", column, "<b>" + item.GetTitle() + "</b>" + (prices != null && prices[i].Length > 0 ? " (" + prices[i] + ")" : "") + "\n" + item.GetDescription(), 0.18f, top - 0.215f, 0.944f, top, 23);
        }
    }

    private void Render(int focus)
    {
        // Deactivated before Destroy, because Destroy takes effect only at the end of the frame
        // and the old page would otherwise show alongside the new one.
        if (page != null) { page.gameObject.SetActive(false); Destroy(page.gameObject); }
        buttons.Clear();
        page = Box("Order desk", transform, 0.5f, 0.5f, 0.5f, 0.5f);
        page.sizeDelta = DeskSize;
        FitDesk();
        enteredFrame = Time.frameCount;
        // pool is null when no pool is eligible, which the texts and buttons below handle.
        Pool pool = pools.Count == 0 ? null : pools[index];
        int spendable = Spendable();
        string resource = material == null ? "material" : material.GetName();
        string cost = $"Cost: {Price} {resource}     Available: {spendable} {resource}";
        if (Exchange) cost = "This order is paid. No additional materials are needed.";
        else if (spendable < Price) cost += $"     Short by {Price - spendable}";
        Label("Heading", page, reviewing ? "Confirm Commission" : "Caravan Commissions", 0.06f, 0.875f, 0.94f, 0.98f, 42, TextAlignmentOptions.Center).color = Color.white;
        string terms = Exchange ? "A promised item is unavailable. Keep your order, or exchange it for a future visit." : "Take one item today, or pay for a choice at the next caravan visit.";
        // Outside exchange mode, review can only be reached when pool is non-null, since Review
        // Order is disabled otherwise; that is why pool.Title is read directly here.
        if (reviewing) terms = Exchange ? (pool == null ? "Close this order without an item or a refund?" : "Replace your paid order with " + pool.Title + " for the next visit at no extra cost?") : $"Spend {Price} {resource} and give up today's item for {pool.Title}?";
        Label("Terms", page, terms, 0.04f, 0.79f, 0.96f, 0.875f, 26, TextAlignmentOptions.Center).color = Color.white;
        Column(Exchange ? "Remaining Paid Choices" : "Today's Items", today, 0.028f, 0.484f, todayPrices);
        Column(pool == null ? "No Eligible Pool" : pool.Title + " (Next Visit)", pool?.Items ?? Array.Empty<Item>(), 0.516f, 0.972f);
        Label("Cost", page, cost, 0.04f, 0.158f, 0.96f, 0.229f, 27, TextAlignmentOptions.Center).color = Color.white;
        if (reviewing)
        {
            // Focus index 2 is Review Order in the browsing layout.
            AddButton("Back to Pool", 0.16f, 0.47f, () => { reviewing = false; Render(2); });
            AddButton(Exchange ? (pool == null ? "Close Paid Order" : "Exchange for Free") : "Pay and Commission", 0.53f, 0.84f, Pay, Exchange || spendable >= Price);
        }
        else
        {
            // Browsing buttons are added in the order Previous, Next, Review, Today's Items,
            // Leave; Cycle and Back pass indices into this order as focus.
            AddButton("Previous Pool", 0.028f, 0.202f, () => Cycle(-1), pools.Count > 1);
            AddButton("Next Pool", 0.218f, 0.388f, () => Cycle(1), pools.Count > 1);
            // Without exchange, review needs both a pool and enough material; in exchange mode it
            // is always open and, with no pool, leads to closing the order.
            AddButton(Exchange && pool == null ? "Close Paid Order" : "Review Order", 0.404f, 0.592f, () => { reviewing = true; Render(0); }, Exchange || (pool != null && spendable >= Price));
            AddButton(Exchange ? "Back to Delivery" : "Today's Items", 0.608f, 0.785f, Dismiss);
            AddButton("Leave Caravan", 0.801f, 0.972f, Leave);
        }
        WireNavigation(focus);
        backIcon = PromptIcon(0.447f);
        backPrompt = Label("Back prompt", page, "", 0.487f, -0.02f, 0.72f, 0.045f, 20, TextAlignmentOptions.Left);
        backPrompt.color = Color.white;
        RefreshPrompts(GamepadManager.Instance.GetCurrentControlScheme());
    }

    private Image PromptIcon(float x)
    {
        Image image = Box("Button prompt", page, x, -0.009f, x + 0.033f, 0.04f).gameObject.AddComponent<Image>();
        image.preserveAspect = true;
        image.raycastTarget = false;
        return image;
    }

    private void RefreshPrompts(string scheme)
    {
        activeScheme = scheme;
        InputSystemUIInputModule input = UnityEngine.EventSystems.EventSystem.current?.currentInputModule as InputSystemUIInputModule;
        InputAction binding = GamepadManager.Instance.GetPlayerInput()?.actions?.FindAction("UI/Cancel") ?? input?.cancel?.action;
        string button = Binding(binding, backIcon, scheme);
        // With no icon the text takes the full width and is centred.
        backPrompt.rectTransform.anchorMin = new Vector2(backIcon.enabled ? 0.487f : 0, -0.02f);
        backPrompt.rectTransform.anchorMax = new Vector2(backIcon.enabled ? 0.72f : 1f, 0.045f);
        backPrompt.alignment = backIcon.enabled ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
        // Trim turns an empty key name into plain "Back".
        backPrompt.text = (button + "  Back").Trim();
    }

    /// <summary>
    /// On keyboard the first key control's name is used and the icon hidden; otherwise the binding
    /// for the scheme is looked up, and a prompt sprite shows as an icon with no text, while a
    /// missing sprite leaves the binding's display string; with no binding both are empty.
    /// </summary>
    private static string Binding(InputAction action, Image image, string scheme)
    {
        if (scheme == "KeyboardMouse" && action != null)
        {
            var key = action.controls.OfType<KeyControl>().FirstOrDefault();
            if (key != null) { image.enabled = false; return key.displayName; }
        }
        int index = action == null || string.IsNullOrEmpty(scheme) ? -1 : action.GetBindingIndex(scheme);
        Sprite sprite = index < 0 ? null : GamepadManager.Instance.GetButtonPrompt(action.bindings[index].effectivePath);
        image.sprite = sprite;
        image.enabled = sprite != null;
        return sprite != null || index < 0 ? "" : action.GetBindingDisplayString(index);
    }

    private void Cycle(int step)
    {
        // Adding Count keeps the value non-negative: with three pools, index 0 and step -1 gives
        // (0 - 1 + 3) % 3 = 2. Only reachable with two or more pools, since both cycle buttons are
        // disabled otherwise.
        index = (index + step + pools.Count) % pools.Count;
        Render(step >= 0 ? 1 : 0);
    }

    private void AddButton(string text, float left, float right, Action click, bool enabled = true)
    {
        RectTransform rect = Box(text, page, left, 0.056f, right, 0.144f);
        Image art = nativeButton?.image;
        Image image = Surface(rect, art?.sprite, art != null ? art.color : Color.white);
        if (art != null) image.pixelsPerUnitMultiplier = art.pixelsPerUnitMultiplier;
        Button button = rect.gameObject.AddComponent<Button>();
        button.targetGraphic = image;
        if (nativeButton != null)
        {
            button.colors = nativeButton.colors;
            button.spriteState = nativeButton.spriteState;
            // Animation transitions are not copied, so such buttons keep their default transition.
            if (nativeButton.transition != Selectable.Transition.Animation) button.transition = nativeButton.transition;
        }
        button.interactable = enabled;
        // The guard drops clicks on the frame the page was built and after the visit becomes
        // unavailable.
        button.onClick.AddListener(() => { if (Time.frameCount != enteredFrame && visit.Available) click(); });
        Outline outline = rect.gameObject.AddComponent<Outline>();
        outline.effectColor = Color.white;
        outline.effectDistance = new Vector2(3, -3);
        outline.enabled = false;
        // The focus outline starts off and is handed to PanelInput together with this panel.
        PanelInput wiring = rect.gameObject.AddComponent<PanelInput>();
        wiring.Owner = this;
        wiring.FocusOutline = outline;
        Label("Label", rect, text, 0.03f, 0.04f, 0.97f, 0.96f, 22, TextAlignmentOptions.Center);
        buttons.Add(button);
    }

    private void WireNavigation(int focus)
    {
        // Navigation wraps among interactable buttons only: with five, left or up from the first
        // goes to the fifth. Back to Pool, Today's Items and Leave Caravan are always
        // interactable, so the list is never empty.
        List<Button> active = buttons.Where(b => b.interactable).ToList();
        for (int i = 0; i < active.Count; i++)
            active[i].navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnLeft = active[(i + active.Count - 1) % active.Count], selectOnUp = active[(i + active.Count - 1) % active.Count], selectOnRight = active[(i + 1) % active.Count], selectOnDown = active[(i + 1) % active.Count] };
        // A requested focus on a disabled button falls back to the first interactable one.
        Focus((buttons[focus].interactable ? buttons[focus] : active[0]).gameObject);
    }

    internal static void Focus(GameObject target)
    {
        GamepadManager.Instance.SetGameObjectToSelect(target, true);
        // The event system is changed only when its selection differs from the target.
        if (UnityEngine.EventSystems.EventSystem.current != null && UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != target)
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(target);
    }

    internal void Back()
    {
        LastBackFrame = Time.frameCount;
        // Back pressed on the frame the page was built is ignored, though the stamp above is still
        // taken.
        if (Time.frameCount == enteredFrame) return;
        if (reviewing) { reviewing = false; Render(2); }
        else Dismiss();
    }

    /// <summary>
    /// Everything is rechecked at the moment of paying, since pools, the book and storage may have
    /// changed while the page was open.
    /// </summary>
    private void Pay()
    {
        if (!visit.Available) { Dismiss(); return; }
        Pool pool = pools.Count == 0 ? null : pools[index];
        // fresh requires every identifier in the pool to still be available.
        bool fresh = pool != null && pool.Ids.All(id => OfferIds.Available(id, Pool.Identify));
        bool persisted;
        // Closing an unfilled order requires the book to still hold the same items array and an
        // item to be missing; otherwise the selected pool is exchanged at no cost.
        if (Exchange)
            persisted = pool == null ? Plugin.Book.items == expectedOrder && Plugin.Missing && Plugin.Book.Finish(visit.Day, visit.Number, true) : fresh && Plugin.Book.Exchange(visit.Day, visit.Number, expectedOrder, pool.Title, pool.Ids, Pool.Identify);
        else
        {
            // The material type and source are captured before refreshing, and payment proceeds
            // only if both are unchanged, so the shown cost matches what Debit takes; Place is
            // reached only when every earlier check passes.
            ResourceType expectedMaterial = materialType;
            BuildingType expectedSource = source;
            RefreshMaterial();
            persisted = fresh && material != null && materialType == expectedMaterial && source == expectedSource && Plugin.Book.Place(visit.Day, visit.Number, pool.Title, pool.Ids, Debit);
        }
        // On failure the pools are recomputed and the index clamped, e.g. index 4 with two pools
        // left becomes 1 and with none becomes 0, then the browsing page is shown with Review
        // focused.
        if (!persisted) { pools = Pool.Eligible(visit.Guest); index = Math.Min(index, Math.Max(0, pools.Count - 1)); reviewing = false; Render(2); return; }
        // Only a new commission spends material, so only it reports a resource change.
        if (!Exchange) ResourceManager.Instance.ResourceAmountChanged(materialType);
        // The panel is closed and the host screen restored before the host's confirm is triggered.
        Dismiss();
        OverlayManager.Instance.Confirm();
    }

    private int Spendable()
    {
        if (material == null) return 0;
        BuildingCity building = CityManager.Instance.GetBuilding(source);
        // Counts units in the source building's storage when the building exists, otherwise the
        // starting resource amount, and zero when neither is found.
        return building != null ? CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(), material.type).Length : ResourceManager.Instance.GetStartingResourcesDictionary().TryGetValue(material.type, out int starting) ? starting : 0;
    }

    private bool Debit()
    {
        ResourceManager manager = ResourceManager.Instance;
        BuildingCity building = CityManager.Instance.GetBuilding(source);
        if (building != null)
            return CommissionPayment.Take(CommissionPayment.Units(building.GetStorage().GetAllResourcePackets(), material.type), building.GetStorage(), id => building.TakeResourcePacket(id, false), packet => building.AddResourcePacket(packet, false));
        return CommissionPayment.TakeStarting(manager.GetStartingResourcesDictionary(), material.type);
    }

    /// <summary>
    /// The panel is closed before Plugin.Leave is called.
    /// </summary>
    private void Leave() { Dismiss(); Plugin.Leave(merchant, visit); }
    internal void Dismiss()
    {
        // Makes Dismiss a no-op after the first call or once another panel is registered.
        if (Plugin.Panel != this) return;
        Plugin.Panel = null;
        if (native != null)
        {
            native.interactable = oldInteractable;
            native.blocksRaycasts = oldRaycasts;
            if (addedGroup) Destroy(native);
        }
        foreach (var item in hidden) if (item.group != null) { item.group.alpha = item.alpha; if (item.added) Destroy(item.group); }
        // Hidden at once because Destroy below only takes effect at the end of the frame.
        gameObject.SetActive(false);
        // Focus returns to the host's Cancel button only if the merchant screen is still current.
        Transform cancel = OwnsCurrentScreen ? merchant.transform.Find("Panel/Buttons/Cancel/Button") : null;
        if (cancel != null) Focus(cancel.gameObject);
        Destroy(gameObject);
    }
}
