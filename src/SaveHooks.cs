/*
 * Stores the order book inside the game's JSON save and reattaches it on load. On write, the scope
 * patch picks the book for the file being saved, and WriteJson inserts it as an extra property
 * before the text's last closing brace. On read, ReadJson parses the raw text of the file being
 * loaded. Attach links the parsed book to the resulting GameData when runID and hash match, and
 * Restore hands that book to Plugin.Reset when GameDataManager.Load runs. Scope prefixes save the
 * previous statics and finalizers restore them, so nested loads or saves do not overwrite each
 * other.
 */
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CaravanCommissions;

internal static class SaveHooks
{
	/// <summary>
	/// The JSON property name, which must equal the Envelope field name for Newtonsoft to fill it.
	/// </summary>
	private const string Key = "caravanCommissionsV1";
	/// <summary>
	/// Holds the book for each loaded GameData, weakly, so discarded data releases its book.
	/// </summary>
	private static readonly ConditionalWeakTable<GameData, OrderBook> Checkpoints = new();
	[Serializable]
	private sealed class Envelope
	{
		public string runID;
		public string hash;
		public OrderBook caravanCommissionsV1;
	}
	private sealed class ReadContext
	{
		internal string Path;
		internal Envelope Selected;
	}
	private static ReadContext reading;
	private static void Attach(GameData data)
	{
		var selected = reading?.Selected;
		// Skips when nothing was parsed or the parsed book has a null spent list. It also skips
		// when runID or hash differ, so a book is never paired with another run's data.
		if (selected?.caravanCommissionsV1?.spent is null || data is null || data.runID != selected.runID || data.hash != selected.hash) return;
		Checkpoints.Remove(data); Checkpoints.Add(data, selected.caravanCommissionsV1);
	}

	[HarmonyPatch]
	private static class ReadScope
	{
		static MethodBase[] TargetMethods() => new MethodBase[]
		{
			AccessTools.Method(typeof(GameDataManager), nameof(GameDataManager.PositionWorldBuildings)),
			AccessTools.Method(typeof(TavernSaveManager), nameof(TavernSaveManager.Load))
		};
		static void Prefix(object __instance, out ReadContext __state)
		{
			__state = reading;
			// GetPath is called by reflection on whichever manager is running, so ReadJson reacts
			// only to that file's Load.
			reading = new ReadContext { Path = (string)AccessTools.Method(__instance.GetType(), "GetPath").Invoke(__instance, null) };
		}
		static void Postfix(GameData ___m_GameData) => Attach(___m_GameData);
		static void Finalizer(ReadContext __state) => reading = __state;
	}

	[HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadGameData))]
	private static class TavernCheckpoint
	{
		static void Postfix(GameData __result) => Attach(__result);
	}

	[HarmonyPatch]
	private static class ReadJson
	{
		static MethodBase TargetMethod() => AccessTools.FirstMethod(typeof(SaveManager), m => m.Name == nameof(SaveManager.Load) && !m.IsGenericMethod && m.ReturnType == typeof(string));
		static void Postfix(string __0, string __result)
		{
			// Loads of other paths are ignored. Clearing Selected first means a missing key or
			// malformed JSON leaves nothing to attach, since JsonException is swallowed.
			if (reading == null || __0 != reading.Path) return;
			reading.Selected = null;
			if (string.IsNullOrEmpty(__result) || !__result.Contains($"\"{Key}\"")) return;
			try { reading.Selected = JsonConvert.DeserializeObject<Envelope>(__result); }
			catch (JsonException) { }
		}
	}

	[HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
	private static class Restore
	{
		/// <summary>
		/// Missing data or no attached book passes null, which gives Reset a fresh book.
		/// </summary>
		static void Prefix(GameData ___m_GameData) => Plugin.Reset(___m_GameData != null && Checkpoints.TryGetValue(___m_GameData, out var book) ? book : null);
	}

	[HarmonyPatch]
	private static class WriteScope
	{
		static MethodBase[] TargetMethods() => new MethodBase[]
		{
			AccessTools.Method(typeof(GameDataManager), nameof(GameDataManager.Save)),
			AccessTools.Method(typeof(TavernSaveManager), nameof(TavernSaveManager.Save))
		};
		static void Prefix(object __instance, out (OrderBook book, string path) __state)
		{
			__state = (writing, writePath);
			writePath = (string)AccessTools.Method(__instance.GetType(), "GetPath").Invoke(__instance, null);
			// A tavern save writes the book attached to its own GameData; every other save writes
			// the live Plugin.Book.
			if (__instance is TavernSaveManager tavern)
			{
				var data = tavern.GetGameData();
				writing = data != null && Checkpoints.TryGetValue(data, out var book) ? book : null;
			}
			else writing = Plugin.Book;
		}
		static void Finalizer((OrderBook, string) __state) { (writing, writePath) = __state; }
	}

	private static OrderBook writing;
	private static string writePath;
	[HarmonyPatch]
	private static class WriteJson
	{
		/// <summary>
		/// Prefers the three-parameter Save overload and falls back to the two-parameter one. The
		/// first argument is the path and the second is the JSON text.
		/// </summary>
		static MethodBase TargetMethod() => AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save), new Type[] { typeof(string), typeof(string), typeof(bool) }) ?? AccessTools.Method(typeof(SaveManager), nameof(SaveManager.Save), new Type[] { typeof(string), typeof(string) });
		static void Prefix(string __0, ref string __1)
		{
			// Nothing is written for other paths, or when there is no pending order and no spent
			// entries.
			if (writing == null || __0 != writePath || (!writing.Pending && writing.spent.Count == 0)) return;
			var close = __1.LastIndexOf('}');
			// Inserting before the last '}' adds a top-level property: {"a":1} becomes
			// {"a":1,"caravanCommissionsV1":{...}}, with the book serialized through JsonUtility.
			if (close >= 0) __1 = __1.Insert(close, $",\"{Key}\":{JsonUtility.ToJson(writing)}");
		}
	}
}
