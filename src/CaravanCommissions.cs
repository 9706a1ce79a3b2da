/*
 * Builds the Commission Office panel's button feedback and the order logic behind it. PanelInput
 * lights a rim image from hover, press, focus or a short submit window, and routes cancel to the
 * owning panel's Back. CommissionPayment removes three single-unit packets of one type from
 * storage through caller hooks, and puts them back if any step fails. OfferIds turns pool keys
 * into valid item ids, draws up to three of them and splits lists into pages of three. OrderBook
 * keeps the day's numbered visits and the three ordered items, and spends a visit on each place,
 * exchange, claim or finish.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SuperFantasyKingdom;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace CaravanCommissions
{
/// <summary>The Commission Office side panel. Pointer, controller and keyboard reach Back through
/// the same cancel event. Unity keeps one interaction group, so these keep individual focus state.</summary>
internal sealed class PanelInput : MonoBehaviour, ICancelHandler, ISelectHandler, IDeselectHandler,
    IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, ISubmitHandler
{
    /// <summary>
    /// The one button whose focus came from keyboard navigation; shared by every instance so that
    /// only one of them counts as keyboard-focused at a time.
    /// </summary>
    private static PanelInput keyboardFocus;
    private static readonly Color DarkEdge = new Color32(6, 6, 8, 255);
    internal CommissionPanel Owner;
    private Button button;
    private Image rim;
    private PointerEventData pointer;
    private bool darkAtRest;
    private bool pressed;
    private float submitUntil;
    internal static bool HasKeyboardFocus(Transform page)
    {
        // True only while that button is under the given page, is still the selected object, and
        // no gamepad is in use.
        return keyboardFocus != null && keyboardFocus.transform.IsChildOf(page)
            && EventSystem.current?.currentSelectedGameObject == keyboardFocus.gameObject
            && GamepadManager.Instance?.IsGamepadInUse() != true;
    }
    internal void RestoreKeyboardFocus()
    {
        keyboardFocus = this;
        Refresh();
    }
    /// <summary>
    /// Must run before the rim can show, since Refresh returns early while rim is null and later
    /// reads the cached Button.
    /// </summary>
    internal void SetRim(Image image, bool showDarkAtRest = false)
    {
        button = GetComponent<Button>();
        rim = image;
        darkAtRest = showDarkAtRest;
        Refresh();
    }
    /// <summary>
    /// Runs each frame because the raycast target under a resting pointer and the gamepad state can
    /// change without raising any of these events.
    /// </summary>
    private void LateUpdate() { Refresh(); }
    public void OnSelect(BaseEventData e)
    {
        // Navigation by axis without a gamepad marks this button as the keyboard-focused one, so
        // its rim shows while selected.
        if (e is AxisEventData && GamepadManager.Instance?.IsGamepadInUse() != true)
        {
            RestoreKeyboardFocus();
            return;
        }
        Refresh();
    }
    public void OnDeselect(BaseEventData e)
    {
        if (keyboardFocus == this) keyboardFocus = null;
        submitUntil = 0;
        Refresh();
    }
    public void OnPointerEnter(PointerEventData e)
    {
        // Mouse use ends keyboard highlighting, so a selected button no longer lights just from
        // staying selected.
        if (GamepadManager.Instance?.IsGamepadInUse() != true) keyboardFocus = null;
        pointer = e;
        Refresh();
    }
    public void OnPointerExit(PointerEventData e)
    {
        // Clears only the pointer that entered; an exit from a different pointer leaves the
        // tracked one alone.
        if (pointer == e) pointer = null;
        Refresh();
    }
    public void OnPointerDown(PointerEventData e)
    {
        // Right and middle clicks neither press nor clear focus.
        if (e.button != PointerEventData.InputButton.Left) return;
        if (GamepadManager.Instance?.IsGamepadInUse() != true) keyboardFocus = null;
        pressed = true;
        Refresh();
    }
    public void OnPointerUp(PointerEventData e)
    {
        if (e.button != PointerEventData.InputButton.Left) return;
        pressed = false;
        Refresh();
    }
    public void OnSubmit(BaseEventData e)
    {
        if (button != null && button.IsInteractable())
            submitUntil = Time.unscaledTime + Mathf.Max(0.1f, button.colors.fadeDuration);
        Refresh();
    }
    private void Refresh()
    {
        if (rim == null) return;
        bool selected = EventSystem.current?.currentSelectedGameObject == gameObject;
        bool gamepad = GamepadManager.Instance?.IsGamepadInUse() == true;
        // Gamepad use drops keyboard focus, so a later switch back needs fresh navigation before
        // keyboard highlighting returns.
        if (gamepad && keyboardFocus == this) keyboardFocus = null;
        bool focused = selected && (gamepad || keyboardFocus == this);
        GameObject hovered = pointer?.pointerCurrentRaycast.gameObject;
        // && binds tighter than ||: hover counts only without a gamepad, while press, focus or the
        // submit window light the rim with any device, and all of them need an interactable
        // button.
        bool show = button.IsInteractable() && (!gamepad
            && hovered != null && hovered.GetComponentInParent<Button>() == button || pressed
            || focused || Time.unscaledTime < submitUntil);
        // Unlit rims stay visible in DarkEdge only when SetRim asked for it; otherwise they are
        // hidden.
        rim.enabled = show || darkAtRest;
        Color lit = show ? Color.white : DarkEdge;
        if (rim.color != lit) rim.color = lit;
    }
    private void OnDisable()
    {
        // Clears all transient state so a re-enabled panel does not show a stale hover, press or
        // flash.
        if (keyboardFocus == this) keyboardFocus = null;
        pointer = null;
        pressed = false;
        submitUntil = 0;
    }
    public void OnCancel(BaseEventData e)
    {
        if (Owner != null) Owner.Back();
        // Marks the event used whether or not an owner is set.
        e.Use();
    }
}

internal static class CommissionPayment
{
    internal const int Price = 3;
    internal static ResourcePacket[] Units(IEnumerable<ResourcePacket> packets, ResourceType type)
    {
        // Only unreserved packets of the type holding exactly one unit count as payment; larger
        // packets are skipped.
        return packets.Where(p => p != null && !p.IsReserved()
            && p.GetResourceType() == type && p.GetAmount() == 1).ToArray();
    }
    internal static bool Take(ResourcePacket[] units, ResourceStorage storage,
        Func<int, ResourcePacket> take, Action<ResourcePacket> restore)
    {
        // Pays with the first three units; the take hook removes a packet by identifier and
        // restore is the refund hook.
        if (units.Length < Price) return false;
        List<ResourcePacket> removed = new List<ResourcePacket>(Price);
        bool paid = false;
        try
        {
            foreach (ResourcePacket unit in units.Take(Price))
            {
                // Each unit is checked again just before removal, in case it became reserved or
                // storage now maps its identifier to another packet.
                if (unit.IsReserved() || storage.GetResourcePacket(unit.GetIdentifier()) != unit)
                    return false;
                // Recorded before take runs, so the refund covers a unit even when the hook
                // throws.
                removed.Add(unit);
                ResourcePacket got = take(unit.GetIdentifier());
                if (got != unit)
                {
                    // A different packet returned by the hook is also recorded, so it is refunded
                    // with the rest.
                    if (got != null) removed.Add(got);
                    return false;
                }
            }
            // Payment succeeds only if no taken unit is still in storage; for example, a hook that
            // returns the unit but leaves it stored fails here.
            paid = removed.All(p => storage.GetResourcePacket(p.GetIdentifier()) == null);
            return paid;
        }
        catch (Exception e)
        {
            Plugin.Log?.LogWarning("Commission payment hook failed: " + e.Message);
            return false;
        }
        finally
        {
            // Runs on every failure, including a thrown exception: units already back in storage
            // are skipped, the rest go to restore, and any restore misses are added directly.
            if (!paid)
            {
                foreach (ResourcePacket unit in removed)
                {
                    if (storage.GetResourcePacket(unit.GetIdentifier()) != null) continue;
                    try { restore(unit); }
                    catch (Exception e) { Plugin.Log?.LogWarning("Commission refund hook failed: " + e.Message); }
                    if (storage.GetResourcePacket(unit.GetIdentifier()) == null) storage.AddResourcePacket(unit, false);
                }
            }
        }
    }
    /// <summary>
    /// Starting stock of 5 becomes 2 and returns true; stock of 2 or a missing type is left
    /// unchanged and returns false.
    /// </summary>
    internal static bool TakeStarting(Dictionary<ResourceType, int> stock, ResourceType type)
    {
        int n;
        if (!stock.TryGetValue(type, out n) || n < Price) return false;
        stock[type] = n - Price;
        return true;
    }
}

internal static class OfferIds
{
    internal static string[] FromPool(IEnumerable<string> keys, Func<string, string> identify)
    {
        // Removes the repeats that Weighted keeps.
        return Weighted(keys, identify).Distinct().ToArray();
    }
    internal static string[] Weighted(IEnumerable<string> keys, Func<string, string> identify)
    {
        // Repeated keys that map to the same id stay repeated, so that id is drawn more often.
        List<string> ids = new List<string>();
        foreach (string key in keys ?? Enumerable.Empty<string>())
            if (!string.IsNullOrEmpty(key))
            {
                string id = identify(key);
                // A key counts only when its id is non-empty and maps to itself.
                if (!string.IsNullOrEmpty(id) && identify(id) == id) ids.Add(id);
            }
        return ids.ToArray();
    }
    internal static string[] Draw(string[] available, Func<int, int> random, int limit = 3)
    {
        List<string> chosen = new List<string>();
        // The limit is clamped to 1..3 and capped by the distinct id count: limit 5 with two
        // distinct ids gives 2, limit 0 gives 1.
        int target = Math.Min(available.Distinct().Count(), Math.Max(1, Math.Min(3, limit)));
        for (int tries = 0; chosen.Count < target && tries < 64; tries++)
        {
            int at = random(available.Length);
            // An index from the random hook outside the array ends the random phase early.
            if (at < 0 || at >= available.Length) break;
            if (!chosen.Contains(available[at])) chosen.Add(available[at]);
        }
        // After 64 tries or a bad index, missing picks come from ids not yet chosen, using index 0
        // when the hook's result is out of range.
        while (chosen.Count < target)
        {
            string[] fresh = available.Where(id => !chosen.Contains(id)).ToArray();
            int at = random(fresh.Length);
            chosen.Add(fresh[at >= 0 && at < fresh.Length ? at : 0]);
        }
        return chosen.ToArray();
    }
    internal static IEnumerable<string[]> Pages(string[] ids)
    {
        // Wraps at the end: four ids give pages [0,1,2] and [3,0,1]; fewer than three give none.
        if (ids.Length < 3) yield break;
        for (int offset = 0; offset < ids.Length; offset += 3)
            yield return new[] { ids[offset], ids[(offset + 1) % ids.Length],
                ids[(offset + 2) % ids.Length] };
    }
    internal static bool Available(string id, Func<string, string> identify)
    {
        return !string.IsNullOrEmpty(id) && identify(id) == id;
    }
}

[Serializable]
internal sealed class OrderBook
{
    /// <summary>
    /// -1 matches no day, so the first BeginDay resets the counters.
    /// </summary>
    public int day = -1;
    public int lastVisit;
    public int dawnVisit;
    /// <summary>
    /// Visit numbers already used today; each number allows one action.
    /// </summary>
    public List<int> spent = new List<int>();
    public string pool;
    public string[] items = Array.Empty<string>();
    /// <summary>
    /// Not saved; blocks reentry while the pay or grant hook runs.
    /// </summary>
    [NonSerialized] private bool inTransaction;
    internal bool Pending { get { return items != null && items.Length == 3; } }
    internal void BeginDay(int current)
    {
        if (day == current) return;
        day = current; lastVisit = dawnVisit = 0; spent.Clear();
    }
    internal int StartVisit(int current, bool dawn)
    {
        BeginDay(current);
        // Counters at zero with spent visits are rebuilt from spent, and visit 1 is taken as the
        // dawn visit.
        if (lastVisit == 0 && spent.Count > 0)
        {
            lastVisit = spent.Max();
            if (spent.Contains(1)) dawnVisit = 1;
        }
        // Dawn visits share one number: on a new day a dawn call returns 1, a second dawn call
        // returns 1 again, and a non-dawn call returns 2.
        if (dawn && dawnVisit > 0) return dawnVisit;
        return dawn ? dawnVisit = ++lastVisit : ++lastVisit;
    }
    internal bool Available(int current, int visit)
    {
        return current == day && visit > 0 && !spent.Contains(visit);
    }
    private static bool Valid(string[] ids)
    {
        return ids != null && ids.Length == 3 && ids.All(id => !string.IsNullOrEmpty(id)) && ids.Distinct().Count() == 3;
    }
    internal bool Exchange(int current, int visit, string[] expected, string kingdom,
        string[] replacement, Func<string, string> identify)
    {
        // expected is compared by reference, so a caller holding an older items array fails; a
        // swap is allowed only when at least one current item is no longer available and all three
        // replacements are.
        if (!Pending || inTransaction || items != expected || !Available(current, visit) || items.All(id => OfferIds.Available(id, identify))
            || !Valid(replacement) || replacement.Any(id => !OfferIds.Available(id, identify)))
            return false;
        items = (string[])replacement.Clone();
        pool = kingdom;
        spent.Add(visit);
        return true;
    }
    internal bool Claim(int current, int visit, string[] expected, string id,
        Func<string, string> identify, Func<string, bool> grant)
    {
        // The chosen id must be in the order and still available.
        if (inTransaction || !Pending || items != expected || !Available(current, visit)
            || !items.Contains(id) || !OfferIds.Available(id, identify)) return false;
        inTransaction = true;
        try
        {
            // A failed grant spends no visit and keeps the order.
            if (!grant(id)) return false;
            Settle(visit, true);
            return true;
        }
        finally { inTransaction = false; }
    }
    internal bool Place(int current, int visit, string kingdom, string[] promised, Func<bool> pay)
    {
        if (inTransaction || Pending || !Available(current, visit) || !Valid(promised)) return false;
        // Copied before pay runs, so later changes to the caller's array do not alter the stored
        // order.
        string[] ids = (string[])promised.Clone();
        inTransaction = true;
        try
        {
            if (!pay()) return false;
            spent.Add(visit); pool = kingdom; items = ids;
            return true;
        }
        finally { inTransaction = false; }
    }
    internal bool Finish(int current, int visit, bool collect)
    {
        // Ends a visit without a transaction; collect also clears the pending order.
        if (inTransaction || !Available(current, visit)) return false;
        Settle(visit, collect);
        return true;
    }
    private void Settle(int visit, bool collect)
    {
        // The visit is spent even when the order is kept.
        spent.Add(visit);
        if (!collect) return;
        items = Array.Empty<string>(); pool = null;
    }
}
}
