/*
 * Hooks the game's caravan merchant encounter so that each visit can run one commission step.
 * Guest.OnLoad assigns each arriving caravan a Visit numbered by the shared OrderBook. OnCaravan
 * is skipped once that visit is spent, and Reroll binds the merchant screen to the visit. It then
 * either shows delivery cards for a pending order or limits the stock to three pool ids. The
 * Cancel and card-selection hooks open the commission panel or spend the visit, and Reset must run
 * at new game or load to swap in the saved book and drop all bindings.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using SuperFantasyKingdom;
using SuperFantasyKingdom.UI;
using UnityEngine;

namespace CaravanCommissions;

[BepInPlugin("calsatro.sfk.caravancommissions", "Caravan Commissions", "0.1.4")]
[BepInDependency("sfk.dailycaravan", BepInDependency.DependencyFlags.SoftDependency)]
internal sealed class Plugin : BaseUnityPlugin
{
	internal static OrderBook Book = new();
	private static GameDataManager bookScene;
	internal static CommissionPanel Panel;
	internal static ManualLogSource Log;
	private Harmony harmony;
	// Merchant screens are pooled across visits, so ownership belongs to the open screen, not the caravan.
	private static ConditionalWeakTable<UIOverlayMerchant, Visit> screens = new();
	// Generic merchant methods need visit-specific inventory, not a subclass with an incompatible OnLoad.
	private static ConditionalWeakTable<GuestCaravan, Visit> arrivals = new();
	/// <summary>
	/// The visit whose OnCaravan call is in progress; Inventory uses it to bind a screen that has
	/// no binding yet.
	/// </summary>
	private static Visit opening;
	private static GuestCaravan scheduled;
	/// <summary>
	/// Bound in Awake to the other plugin's bool Launching getter; it stays null when that plugin
	/// or property is absent.
	/// </summary>
	private static Func<bool> dailyDispatch;
	internal static bool IsCurrentRun => bookScene && ReferenceEquals(bookScene, GameDataManager.Instance);
	internal static bool Owns(UIOverlayMerchant screen, Visit visit) => screens.TryGetValue(screen, out var owner) && ReferenceEquals(owner, visit);

	// Day.Start writes tomorrow clocks before intercepting today's. A billboard or caravan can already be
	// visibly active while hide callbacks and its serialization aliases are caught up, so require today's
	// still-open merchant screen plus an unexpired visit before letting that role collect.
	internal static int ConfirmedDeliveryDay()
	{
		var overlays = OverlayManager.Instance;
		var days = DaytimeManager.Instance;
		if (!overlays || !days) return -1;
		var today = days.CurrentDay();
		// A merchant qualifies only if it is bound to a visit from today whose number is still
		// unspent.
		bool Eligible(UIOverlayBase overlay) => overlay is UIOverlayMerchant m && screens.TryGetValue(m, out var v)
			&& v.Day == today && Book.Available(today, v.Number);
		// When the current overlay does not qualify, a minimized merchant held in the backup slot
		// can still confirm today.
		if (!overlays.IsOpen() || !Eligible(CurrentOverlay(overlays))) return overlays.HasMinimizedOverlay()
			&& Eligible(BackupOverlay(overlays)) ? today : -1;
		return today;
	}
	internal static bool IsCurrent(UIOverlayMerchant screen) =>
		OverlayManager.Instance != null && screen != null && screen.isActiveAndEnabled &&
		ReferenceEquals(CurrentOverlay(OverlayManager.Instance), screen);
	/// <summary>
	/// True when a pending order holds an id that no longer passes the identify check; this changes
	/// the texts in Open and lets Compare open the panel for an exchange.
	/// </summary>
	internal static bool Missing => Book.Pending && Book.items.Any(id => !OfferIds.Available(id, Pool.Identify));
	private static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<int, ResourceAmount[]>> Callback =
		AccessTools.FieldRefAccess<UIOverlayMerchant, Action<int, ResourceAmount[]>>("m_Callback");
	private static readonly AccessTools.FieldRef<UIOverlayMerchant, Action<UIOverlayMerchant>> CancelCallback =
		AccessTools.FieldRefAccess<UIOverlayMerchant, Action<UIOverlayMerchant>>("m_CallbackCancel");
	private static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase> CurrentOverlay =
		AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>("m_CurrentlyOpen");
	private static readonly AccessTools.FieldRef<OverlayManager, UIOverlayBase> BackupOverlay =
		AccessTools.FieldRefAccess<OverlayManager, UIOverlayBase>("m_Backup");
	internal static readonly ConditionalWeakTable<UICardItem, ResourceAmount[]> CardPrices = new();

	[HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.OnLoad))] private static class ScheduledArrival
	{
		/// <summary>
		/// The previous value is kept in __state, and the Finalizer puts it back even on an
		/// exception, so a nested load cannot leave a stale caravan behind.
		/// </summary>
		private static void Prefix(GuestCaravan __instance, out GuestCaravan __state) { __state = scheduled; scheduled = __instance; }
		private static void Finalizer(GuestCaravan __state) => scheduled = __state;
	}
	[HarmonyPatch(typeof(Guest), nameof(Guest.OnLoad))] private static class Arrival
	{ private static void Prefix(Guest __instance, int day, bool ___m_Started) { if (!___m_Started && __instance is GuestCaravan g) Arrive(g, day); } }
	internal sealed class Visit
	{
		internal GuestCaravan Guest;
		internal int Day;
		internal int Number;
		internal bool Available => Book.Available(Day, Number) && DaytimeManager.Instance.CurrentDay() == Day;
	}
	private static Visit Arrive(GuestCaravan guest, int day)
	{
		// The daily caravan sets this immediately before its OnLoad; later Prefixes see the same object only
		// until that next caravan replaces the scheduled slot. Do not rely on foreign script namespaces here.
		var daily = ReferenceEquals(scheduled, guest) || dailyDispatch?.Invoke() == true;
		var visit = new Visit { Guest = guest, Number = Book.StartVisit(day, daily), Day = day };
		// ConditionalWeakTable.Add throws on an existing key, so any older visit is removed first.
		arrivals.Remove(guest);
		arrivals.Add(guest, visit);
		return visit;
	}
	private static Visit Current(GuestCaravan guest)
	{
		var day = DaytimeManager.Instance.CurrentDay();
		// A binding from an earlier day is replaced by a fresh arrival with a new visit number for
		// today.
		return arrivals.TryGetValue(guest, out var visit) && visit.Day == day ? visit : Arrive(guest, day);
	}

	private void Awake()
	{
		Log = Logger;
		if (Chainloader.PluginInfos.TryGetValue("sfk.dailycaravan", out var dc) && dc.Instance != null &&
			AccessTools.PropertyGetter(dc.Instance.GetType(), "Launching") is { ReturnType: var t } getter
			&& t == typeof(bool)) dailyDispatch = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), dc.Instance, getter);
		harmony = new Harmony("calsatro.sfk.caravancommissions");
		harmony.PatchAll(typeof(Plugin).Assembly);
		Logger.LogInfo("Caravan Commissions 0.1.4 loaded");
	}
	private void OnDestroy()
	{
		if (Panel != null) Panel.Dismiss();
		harmony?.UnpatchSelf();
		bookScene = null;
		dailyDispatch = null;
		Log = null;
	}
	// The caller is authoritative at newgame/load. Restoring the scene's book prevents leaked timing markers
	// (including PossessGuard resets mid-encounter) and aliases such as mutated Guest.m_Started from reopening
	// an expired or completed arrival. A newly created caravan then starts a fresh visit number.
	internal static void Reset(OrderBook saved)
	{
		if (Panel != null) Panel.Dismiss();
		Book = saved ?? new OrderBook();
		bookScene = GameDataManager.Instance;
		// The new tables drop every screen and arrival binding from the previous run.
		arrivals = new ConditionalWeakTable<GuestCaravan, Visit>();
		screens = new ConditionalWeakTable<UIOverlayMerchant, Visit>();
		opening = null;
		scheduled = null;
	}
	[HarmonyPatch(typeof(GuestCaravan), "OnCaravan")] private static class Open
	{
		private static bool Prefix(GuestCaravan __instance, out Visit __state)
		{
			// The outer opening visit is saved for the Finalizer to restore. Returning false skips
			// the vanilla encounter when the visit is spent or its day has passed.
			__state = opening;
			opening = Current(__instance);
			return opening.Available;
		}
		private static void Finalizer(Visit __state) => opening = __state;
		[HarmonyPriority(Priority.Last)]
		private static void Postfix(GuestCaravan __instance, bool __runOriginal)
		{
			if (!__runOriginal || !Current(__instance).Available) return;
			var merchant = OverlayManager.Instance.GetMerchant();
			// Only a screen that Inventory has already bound to this visit is relabelled.
			if (merchant == null || !Owns(merchant, Current(__instance))) return;
			if (Book.Pending)
			{
				merchant.SetHeaderText("Commission Delivery");
				merchant.SetText(Missing
					? "Some promised items are unavailable. Choose a remaining card, exchange the order for free, or go back to defer."
					: "Choose one item from " + Book.pool + ", or keep your order for another visit.");
				// The existing cancel callback is kept and only the button label changes; Compare
				// decides what a press does.
				merchant.SetCancel(Missing ? "Exchange Order" : "Defer Delivery", CancelCallback(merchant), false);
				return;
			}
			merchant.SetCancel("Compare Commissions", CancelCallback(merchant), false);
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Init))] private static class Reuse
	{ private static void Prefix(UIOverlayMerchant __instance) => screens.Remove(__instance); }
	[HarmonyPatch(typeof(GuestCaravan), nameof(GuestCaravan.Reroll))]
	private static class Inventory
	{
		private static readonly Func<Guest, int, int> RandomIndex = AccessTools.MethodDelegate<Func<Guest, int, int>>(
			AccessTools.DeclaredMethod(typeof(Guest), "GetRandomValue"));
		[HarmonyPriority(Priority.Last), HarmonyAfter("sfk.dailycaravan")]
		private static bool Prefix(GuestCaravan __instance, UIOverlayMerchant merchant, bool __runOriginal,
			ref bool doChangeInventory, List<string> ___m_Chosen)
		{
			if (!__runOriginal) return true;
			// A screen belongs to this caravan when both its confirm and cancel callbacks target
			// it.
			bool Own(UIOverlayMerchant screen) =>
				Callback(screen)?.Target == (object)__instance && CancelCallback(screen)?.Target == (object)__instance;
			if (!screens.TryGetValue(merchant, out var visit))
			{
				// During OnCaravan the opening visit is used; outside it, a screen is bound only
				// if its callbacks prove ownership.
				visit = opening;
				if (visit == null)
				{
					if (!Own(merchant)) return true;
					visit = Current(__instance);
				}
				if (!ReferenceEquals(visit.Guest, __instance)) return true;
				screens.Add(merchant, visit);
			}
			if (!ReferenceEquals(visit.Guest, __instance)) return true;
			if (Book.Pending)
			{
				// With an order pending, the normal stock is cleared and the original Reroll is
				// skipped; delivery cards appear only while the visit is still available.
				___m_Chosen.Clear();
				if (visit.Available) DeliveryCards.Show(merchant, visit);
				return false;
			}
			// PossessGuard may harmlessly re-run vanilla OnLoad; Weighted is idempotent and must not consume it.
			var stock = OfferIds.Weighted(doChangeInventory ? Pool.Stock(__instance) : ___m_Chosen, Pool.Identify);
			// A fresh reroll draws three ids from the weighted pool; otherwise the kept list is
			// filtered and deduplicated, so [a, b, a, c] becomes [a, b, c].
			var chosen = (doChangeInventory
				? OfferIds.Draw(stock, n => RandomIndex(__instance, n))
				: stock.Distinct()).Take(3).ToArray();
			___m_Chosen.Clear();
			___m_Chosen.AddRange(chosen);
			doChangeInventory = false;
			return true;
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.AddItem))]
	private static class ObservePrice
	{
		private static void Postfix(UIOverlayMerchant __instance, GameObject __result, ResourceAmount[] costs)
		{
			if (!screens.TryGetValue(__instance, out _) || __result == null || costs is null || costs.Length == 0) return;
			var card = __result.GetComponent<UICardItem>();
			if (card == null) return;
			// Remove then Add replaces the price that a pooled card carried from an earlier use.
			CardPrices.Remove(card);
			CardPrices.Add(card, costs.ToArray());
		}
	}
	[HarmonyPatch(typeof(UIOverlayMerchant), nameof(UIOverlayMerchant.Cancel))] private static class Compare
	{
		private static bool Prefix(UIOverlayMerchant __instance)
		{
			if (!screens.TryGetValue(__instance, out var visit) || !Owns(__instance, visit)) return true;
			if (Panel != null) return false; // Swallow Esc until that task's modal closes.
			// A normal cancel settles/declines. Claiming the order's last card settles before the final merchant exit.
			if (!visit.Available || Book.Pending && !Missing)
			{
				// A spent or expired visit just closes the overlay; a pending order with nothing
				// missing is deferred by spending the visit without collecting.
				if (visit.Available) Book.Finish(visit.Day, visit.Number, false);
				OverlayManager.Instance.Cancel(true); return false;
			}
			// Otherwise the panel opens: for comparison when no order exists, or for an exchange
			// when promised items are missing.
			CommissionPanel.Open(__instance, visit); return false;
		}
	}
	internal static void Leave(UIOverlayMerchant screen, Visit visit)
	{
		// With no order, the screen's own cancel callback runs the normal decline; with an order
		// pending, the visit is spent as a deferral and the overlay is force-closed.
		if (!Book.Pending && Owns(screen, visit))
		{
			var cancel = CancelCallback(screen);
			if (cancel is null) OverlayManager.Instance.Cancel(true);
			else cancel(screen);
			return;
		}
		if (Book.Pending) Book.Finish(visit.Day, visit.Number, false);
		OverlayManager.Instance.Cancel(true);
	}
	[HarmonyPatch(typeof(OverlayManager), nameof(OverlayManager.Cancel))]
	private static class Back
	{
		private static bool Prefix(bool force, UIOverlayBase ___m_CurrentlyOpen)
		{
			// A non-forced cancel arriving in the frame stored as CommissionPanel.LastBackFrame is
			// swallowed; forced cancels skip this check and the merchant rerouting below.
			if (!force && CommissionPanel.LastBackFrame == Time.frameCount) return false;
			if (Panel != null)
			{
				// A panel on the current screen handles back itself; a panel left elsewhere is
				// dismissed and the cancel goes on.
				if (Panel.OwnsCurrentScreen)
				{
					Panel.Back();
					return false;
				}
				Panel.Dismiss();
			}
			if (!force && OverlayManager.Instance.IsOpen() && ___m_CurrentlyOpen is UIOverlayMerchant m && m != null &&
				m.isActiveAndEnabled && screens.TryGetValue(m, out var v) && Owns(m, v) && v.Available)
			{ Leave(m, v); return false; }
			return true;
		}
	}
	[HarmonyPatch(typeof(UICardItem), nameof(UICardItem.Select))] private static class TakeItem
	{
		// Reads its native click guard before Select clears it.
		private static readonly AccessTools.FieldRef<UICard, bool> Ready = AccessTools.FieldRefAccess<UICard, bool>("m_CanBeClicked");
		private static bool Prefix(UICardItem __instance, string ___m_ItemIdentifier,
			out Visit __state)
		{
			__state = null;
			var m = __instance.GetComponentInParent<UIOverlayMerchant>();
			if (m == null || !screens.TryGetValue(m, out var v) || !Owns(m, v)) return true;
			// Owned screens refuse clicks while the visit is spent, the panel is open or an order
			// is pending.
			if (!v.Available || Panel != null || Book.Pending) return false;
			// The visit is handed to the Postfix only if the card was clickable before Select ran.
			if (Ready(__instance)) __state = v;
			return true;
		}
		private static void Postfix(Visit __state, bool __runOriginal)
		{ if (!__runOriginal || __state is null) return; Book.Finish(__state.Day, __state.Number, true); }
	}
}
