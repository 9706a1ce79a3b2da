/*
 * Turns each caravan arrival on a given day into a Visit numbered by Book.StartVisit, and links
 * every merchant screen opened for that caravan to its Visit through a weak table. When the screen
 * is filled, either delivery cards are shown (while an order is pending) or a reduced offer list
 * is drawn. Cancel opens the commission panel instead of closing. Buying a card, or leaving while
 * a delivery is pending, ends the visit through Book.Finish with true or false. Reset replaces all
 * shared static state when a save loads. Prefixes stash a static in __state and finalizers put it
 * back, so nested or throwing calls cannot leak it.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using SuperFantasyKingdom.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace CaravanCommissions;

[BepInPlugin("calsatro.sfk.caravancommissions", "Caravan Commissions", "0.1.7")]
[BepInDependency("sfk.dailycaravan", BepInDependency.DependencyFlags.SoftDependency)]
internal sealed class Plugin : BaseUnityPlugin
{
	/// <summary>
	/// Reset replaces this whole object, so callers must read Plugin.Book each time rather than
	/// keep a reference.
	/// </summary>
	internal static OrderBook Book = new();
	static GameDataManager bookScene;
	/// <summary>
	/// These weak tables do not keep screens or caravans alive; an entry disappears with its key.
	/// Reset swaps in new tables, so links from the previous run can never match.
	/// </summary>
	private static ConditionalWeakTable<UIOverlayMerchant, Visit> screens = new();
	private static ConditionalWeakTable<GuestCaravan, Visit> arrivals = new();
	/// <summary>
	/// These read private fields of the game's overlays. They let the patches check which caravan a
	/// screen's callbacks target and replay the original cancel callback.
	/// </summary>
	static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<int, ResourceAmount[]>> Callback = AccessTools.FieldRefAccess<UIOverlayMerchant, Action<int, ResourceAmount[]>>("m_Callback");
	static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<UIOverlayMerchant>> CancelCallback = AccessTools.FieldRefAccess<UIOverlayMerchant, Action<UIOverlayMerchant>>("m_CallbackCancel");
	static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase> CurrentOverlay = AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>("m_CurrentlyOpen");
	static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase> BackupOverlay = AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>("m_Backup");
	/// <summary>
	/// Filled by ObservePrice with a copy of each card's cost array, keyed by card.
	/// </summary>
	internal static readonly ConditionalWeakTable<UICardItem, ResourceAmount[]> CardPrices = new();
	internal static CommissionPanel Panel;
	/// <summary>
	/// Bound in Awake to the soft dependency's bool Launching getter. It stays null when that
	/// plugin is absent, and Arrive then treats it as false.
	/// </summary>
	private static Func<bool> dailyDispatch;
	internal static ManualLogSource Log;
	private Harmony harmony;
	internal sealed class Visit
	{
		internal GuestCaravan Guest;
		internal int Day;
		internal int Number;
		/// <summary>
		/// Both conditions must hold, so a Visit left over from an earlier day is never available,
		/// whatever the book says.
		/// </summary>
		internal bool Available => Book.Available(Day, Number) && DaytimeManager.Instance.CurrentDay() == Day;
	}
	/// <summary>
	/// Set only for the duration of GuestCaravan.OnCaravan, so that Reroll inside that call can
	/// link the new screen to this visit.
	/// </summary>
	private static Visit opening;
	private static GuestCaravan scheduled;
	/// <summary>
	/// True only while the GameDataManager captured by the last Reset is still the live instance.
	/// The bool cast uses Unity's destroyed-object check.
	/// </summary>
	internal static bool IsCurrentRun => (bool)bookScene && bookScene == GameDataManager.Instance;
	internal static bool Owns(UIOverlayMerchant screen, Visit visit) => screens.TryGetValue(screen, out var owner) && owner == visit;
	/// <summary>
	/// Returns today's day when the open overlay, or failing that the minimized backup overlay, is
	/// a merchant screen linked to today's available visit. Otherwise, or when either manager is
	/// missing, it returns -1. For example, a merchant minimized behind another overlay fails the
	/// first test but passes the backup test, so the result is today.
	/// </summary>
	internal static int ConfirmedDeliveryDay()
	{
		var overlays = OverlayManager.Instance;
		var daytime = DaytimeManager.Instance;
		if (!overlays || !daytime) return -1;
		var today = daytime.CurrentDay();
		bool Eligible(UIOverlayBase overlay)
		{
			return overlay is UIOverlayMerchant merchant && screens.TryGetValue(merchant, out var visit) && visit.Day == today && Book.Available(today, visit.Number);
		}
		if (!overlays.IsOpen() || !Eligible(CurrentOverlay(overlays)))
			if (!overlays.HasMinimizedOverlay() || !Eligible(BackupOverlay(overlays))) return -1;
		return today;
	}
	/// <summary>
	/// Only the topmost open overlay counts; a minimized merchant returns false.
	/// </summary>
	internal static bool IsCurrent(UIOverlayMerchant screen)
	{
		return OverlayManager.Instance != null && screen != null && screen.isActiveAndEnabled && CurrentOverlay(OverlayManager.Instance) == screen;
	}
	/// <summary>
	/// True when an order is pending and at least one ordered id can no longer be matched in the
	/// pool.
	/// </summary>
	internal static bool Missing => Book.Pending && Book.items.Any(id => !OfferIds.Available(id, Pool.Identify));
	void Awake()
	{
		var game = Application.version;
		// An unparsable version string also triggers the warning; loading continues either way.
		if (!Version.TryParse(game, out var version) || version > new Version(0, 8, 71))
			Logger.LogWarning($"Super Fantasy Kingdom {game} is untested for this mod. Last tested on 0.8.071. If you encounter an issue while playing with this mod, report it at https://caravan-commissions.example/issues");
		Log = Logger;
		// The delegate is bound only when the plugin is loaded, exposes a Launching getter and
		// that getter returns bool.
		if (Chainloader.PluginInfos.TryGetValue("sfk.dailycaravan", out var daily) && daily.Instance != null && AccessTools.PropertyGetter(daily.Instance.GetType(), "Launching") is { ReturnType: var type } getter && type == typeof(bool))
			dailyDispatch = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), daily.Instance, getter);
		harmony = new("calsatro.sfk.caravancommissions");
		harmony.PatchAll(typeof(Plugin).Assembly);
		Logger.LogInfo($"Caravan Commissions {Info.Metadata.Version} loaded");
	}
	void OnDestroy()
	{
		if (Panel != null) Panel.Dismiss();
		harmony?.UnpatchAll(harmony.Id);
		bookScene = null;
		dailyDispatch = null;
		Log = null;
	}
	/// <summary>
	/// Called by SaveHooks.Restore with the book attached to the loaded data; null starts an empty
	/// book. Dropping the tables and statics stops visits from the previous run from matching new
	/// screens.
	/// </summary>
	internal static void Reset(OrderBook saved)
	{
		if (Panel != null) Panel.Dismiss();
		Book = saved ?? new();
		bookScene = GameDataManager.Instance;
		arrivals = new();
		screens = new();
		opening = null;
		scheduled = null;
	}
	static Visit Arrive(GuestCaravan guest, int day)
	{
		// A visit is pinned when this caravan is the one being restored by GuestCaravan.OnLoad, or
		// when the soft dependency reports it is launching.
		var pinned = scheduled == guest || (dailyDispatch?.Invoke() ?? false);
		var visit = new Visit { Guest = guest, Number = Book.StartVisit(day, pinned), Day = day };
		// ConditionalWeakTable.Add throws on an existing key, so the old entry is removed first.
		arrivals.Remove(guest);
		arrivals.Add(guest, visit);
		return visit;
	}
	static Visit Current(GuestCaravan guest)
	{
		var day = DaytimeManager.Instance.CurrentDay();
		// A new Visit, and so a new visit number, is started when the caravan has none yet or its
		// Visit belongs to a different day.
		return !arrivals.TryGetValue(guest, out var visit) || visit.Day != day ? Arrive(guest, day) : visit;
	}
	/// <summary>
	/// With nothing pending on a screen this visit owns, the game's own cancel callback runs, or a
	/// plain cancel if none is set. Otherwise any pending delivery is recorded as deferred with
	/// Finish(false) before closing. Passing true to Cancel makes the Back patch skip its Leave
	/// branch, which prevents recursion.
	/// </summary>
	internal static void Leave(UIOverlayMerchant screen, Visit visit)
	{
		if (!Book.Pending && Owns(screen, visit))
		{
			var cancel = CancelCallback(screen);
			if (cancel == null) OverlayManager.Instance.Cancel(true);
			else cancel(screen);
		}
		else
		{
			if (Book.Pending) Book.Finish(visit.Day, visit.Number, false);
			OverlayManager.Instance.Cancel(true);
		}
	}
	[HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.OnLoad))]
	private static class ScheduledArrival
	{
		static void Prefix(GuestCaravan __instance, out GuestCaravan __state)
		{
			// Marks the caravan being restored so that Arrive pins its visit. The finalizer puts
			// back the previous value even if OnLoad throws.
			__state = scheduled;
			scheduled = __instance;
		}
		static void Finalizer(GuestCaravan __state) => scheduled = __state;
	}
	[HarmonyPatch(typeof(Guest), nameof(Guest.OnLoad))]
	private static class Arrival
	{
		static void Prefix(Guest __instance, int day, bool ___m_Started)
		{
			// Caravans that have already started are skipped, so one load does not start a second
			// visit.
			if (!___m_Started && __instance is GuestCaravan caravan) Arrive(caravan, day);
		}
	}
	[HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.OnCaravan))]
	private static class Open
	{
		/// <summary>
		/// Returning false skips the game's OnCaravan, so no merchant opens when the visit is
		/// unavailable.
		/// </summary>
		static bool Prefix(GuestCaravan __instance, out Visit __state)
		{
			__state = opening;
			opening = Current(__instance);
			return opening.Available;
		}
		static void Finalizer(Visit __state) => opening = __state;
		/// <summary>
		/// Runs last so its labels overwrite those set by other postfixes. The existing cancel
		/// callback is kept and only its text changes. For example, pending with Missing set gives
		/// the "Exchange Order" label.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		static void Postfix(GuestCaravan __instance, bool __runOriginal)
		{
			if (!__runOriginal || !Current(__instance).Available) return;
			var overlay = OverlayManager.Instance.GetMerchant();
			if (overlay == null || !Owns(overlay, Current(__instance))) return;
			if (Book.Pending)
			{
				overlay.SetHeaderText("Commission Delivery");
				overlay.SetText(Missing
					? "Some promised items are unavailable. Choose a remaining card, exchange the order for free, or go back to defer."
					: $"Choose one item from {Book.pool}, or keep your order for another visit.");
				overlay.SetCancel(Missing ? "Exchange Order" : "Defer Delivery", CancelCallback(overlay), false);
			}
			else overlay.SetCancel("Compare Commissions", CancelCallback(overlay), false);
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Init))]
	private static class Reuse
	{
		/// <summary>
		/// Merchant overlays are reused. Dropping the link on Init lets the next Reroll relink the
		/// screen to whichever visit opens it.
		/// </summary>
		static void Prefix(UIOverlayMerchant __instance) => screens.Remove(__instance);
	}
	[HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.Reroll))]
	private static class Inventory
	{
		static readonly Func<Guest, int, int> RandomIndex = AccessTools.MethodDelegate<Func<Guest, int, int>>(AccessTools.DeclaredMethod(typeof(Guest), "GetRandomValue"));
		static readonly BepInEx.Configuration.ConfigDefinition DailyOfferSetting = new("Offers", "ChoicesPerOffer");
		/// <summary>
		/// Runs after the soft dependency and at last priority. If an earlier prefix already
		/// skipped the original, the call is left alone.
		/// </summary>
		[HarmonyPriority(Priority.Last)]
		[HarmonyAfter("sfk.dailycaravan")]
		static bool Prefix(GuestCaravan __instance, UIOverlayMerchant merchant, bool __runOriginal, ref bool doChangeInventory, List<string> ___m_Chosen)
		{
			if (!__runOriginal) return true;
			// An unlinked screen takes the visit being opened. Outside OnCaravan, it is linked
			// only when both of its callbacks target this caravan.
			if (!screens.TryGetValue(merchant, out var visit))
			{
				visit = opening;
				if (visit == null)
				{
					if (Callback(merchant)?.Target != __instance || CancelCallback(merchant)?.Target != __instance) return true;
					visit = Current(__instance);
				}
				if (visit.Guest != __instance) return true;
				screens.Add(merchant, visit);
			}
			if (visit.Guest != __instance) return true;
			// While an order is pending, the normal offer list is cleared and the original reroll
			// is skipped. Delivery cards appear only if the visit is still available.
			if (Book.Pending)
			{
				___m_Chosen.Clear();
				if (visit.Available) DeliveryCards.Show(merchant, visit);
				return false;
			}
			// A fresh inventory draws from the caravan's stock up to the offer limit. Otherwise
			// the current choices are reweighted and deduplicated, so an existing offer list keeps
			// its items. At most three are kept in either case. Setting doChangeInventory to false
			// stops the original from drawing again.
			var weighted = OfferIds.Weighted(doChangeInventory ? Pool.Stock(__instance) : ___m_Chosen, Pool.Identify);
			var offers = doChangeInventory ? OfferIds.Draw(weighted, max => RandomIndex(__instance, max), ImmediateOfferLimit()) : weighted.Distinct();
			___m_Chosen.Clear(); ___m_Chosen.AddRange(offers.Take(3));
			doChangeInventory = false;
			return true;
		}
		/// <summary>
		/// Uses the soft dependency's Offers/ChoicesPerOffer int setting when it is present,
		/// otherwise 3. The result is still capped by Take(3).
		/// </summary>
		private static int ImmediateOfferLimit()
		{
			return Chainloader.PluginInfos.TryGetValue("sfk.dailycaravan", out var daily) && daily.Instance != null && daily.Instance.Config.TryGetEntry(DailyOfferSetting, out BepInEx.Configuration.ConfigEntry<int> limit) ? limit.Value : 3;
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddItem))]
	private static class ObservePrice
	{
		static void Postfix(UIOverlayMerchant __instance, GameObject __result, ResourceAmount[] costs)
		{
			// Only screens linked to a visit are recorded, and null or empty cost arrays are
			// skipped. Remove followed by Add lets a reused card take its new price.
			if (!screens.TryGetValue(__instance, out _) || __result == null || costs == null || costs.Length == 0) return;
			var card = __result.GetComponent<UICardItem>();
			if (card == null) return;
			CardPrices.Remove(card);
			CardPrices.Add(card, costs.ToArray());
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Cancel))]
	private static class Compare
	{
		static bool Prefix(UIOverlayMerchant __instance)
		{
			// Unlinked screens keep the game's own Cancel. While the panel is open, the press is
			// swallowed.
			if (!screens.TryGetValue(__instance, out var visit) || !Owns(__instance, visit)) return true;
			if (Panel != null) return false;
			// When the visit is unavailable, or a delivery is pending with every item still
			// offered, Cancel closes the screen. An available visit first records the delivery as
			// deferred. Otherwise the panel opens; for example, pending with Missing set opens it
			// to exchange the order.
			if (!visit.Available || Book.Pending && !Missing)
			{
				if (visit.Available) Book.Finish(visit.Day, visit.Number, false);
				OverlayManager.Instance.Cancel(true);
				return false;
			}
			CommissionPanel.Open(__instance, visit);
			return false;
		}
	}
	[HarmonyPatch(typeof(OverlayManager), nameof(OverlayManager.Cancel))]
	private static class Back
	{
		static bool Prefix(bool force, UIOverlayBase ___m_CurrentlyOpen)
		{
			// A non-forced cancel in the same frame as the panel's own back step is dropped, so
			// one key press is not handled twice.
			if (!force && CommissionPanel.LastBackFrame == Time.frameCount) return false;
			if (Panel != null)
			{
				if (Panel.OwnsCurrentScreen) { Panel.Back(); return false; }
				Panel.Dismiss();
			}
			// A non-forced back press on an active, linked merchant whose visit is available goes
			// through Leave, so a pending delivery gets deferred.
			if (!force && OverlayManager.Instance.IsOpen() && ___m_CurrentlyOpen is UIOverlayMerchant overlay
				&& overlay.isActiveAndEnabled && screens.TryGetValue(overlay, out var visit) && Owns(overlay, visit) && visit.Available)
			{
				Leave(overlay, visit);
				return false;
			}
			return true;
		}
	}
	[HarmonyPatch(typeof(UICardItem), nameof(UICardItem.Select))]
	private static class TakeItem
	{
		static readonly AccessTools.FieldRef<UICard, bool> Ready = AccessTools.FieldRefAccess<UICard, bool>("m_CanBeClicked");
		/// <summary>
		/// On a linked screen, selection is blocked while the visit is unavailable, the panel is
		/// open or a delivery is pending. __state is set only for a clickable card, so Finish(true)
		/// follows only a selection the game would act on.
		/// </summary>
		static bool Prefix(UICardItem __instance, string ___m_ItemIdentifier, out Visit __state)
		{
			__state = null;
			var overlay = __instance.GetComponentInParent<UIOverlayMerchant>();
			if (overlay == null || !screens.TryGetValue(overlay, out var visit) || !Owns(overlay, visit)) return true;
			if (!visit.Available || Panel != null || Book.Pending) return false;
			if (Ready(__instance)) __state = visit;
			return true;
		}
		static void Postfix(Visit __state, bool __runOriginal)
		{
			// Skipped when another prefix prevented the original Select.
			if (__runOriginal && __state != null) Book.Finish(__state.Day, __state.Number, true);
		}
	}
}
