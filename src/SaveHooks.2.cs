/*
 * Carries the mod's order book through the game's save files: on write it splices the book into
 * the JSON text as one extra top-level field, and on read it parses that field back out and ties
 * it to the loaded GameData. Scope patches around the outer load and save methods record the file
 * path and book in static fields. The inner SaveManager patches act only when their path argument
 * matches, and finalizers restore the previous values so nested calls unwind. Restore then hands
 * the tied book, or null, to Plugin.Reset before the game data loads.
 */
using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Tavern;
using UnityEngine;

namespace CaravanCommissions;

static class SaveHooks
{
    const string Key = "caravanCommissionsV1";
    static ReadContext? reading;
    static OrderBook? writing;
    static string? writePath;

    static void Attach(GameData data)
    {
        // Attaches only when the parsed envelope has a spent list and its runID and hash equal
        // those of the loaded data, so a book from another run is never tied to it.
        if (reading?.Selected?.caravanCommissionsV1?.spent == null || data is null
         || data.runID != reading.Selected.runID || data.hash != reading.Selected.hash) return;
        // Removing first lets a reload replace an existing entry, since ConditionalWeakTable.Add
        // throws on a key already present.
        Checkpoints.Remove(data);
        Checkpoints.Add(data, reading.Selected.caravanCommissionsV1);
    }

    [Serializable] sealed class Envelope
    {
        public string? runID, hash;
        public OrderBook? caravanCommissionsV1;
    }
    sealed class ReadContext { internal string? Path; internal Envelope? Selected; }

    /// <summary>
    /// Keyed weakly by GameData, so a book lives only as long as the game data it was loaded with.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<GameData, OrderBook>
        Checkpoints = new();

    [HarmonyPatch]
    static class ReadScope
    {
        static System.Reflection.MethodBase[] TargetMethods() => new[] {
            AccessTools.Method(typeof(GameDataManager), nameof(GameDataManager.PositionWorldBuildings)),
            AccessTools.Method(typeof(TavernSaveManager), "Load") };
        static void Prefix(object __instance, out ReadContext? __state)
        {
            // The outer context is kept in __state and put back by Finalizer, which runs even when
            // the target throws.
            __state = reading;
            reading = new() { Path = (string)AccessTools.Method(__instance.GetType(), "GetPath").Invoke(__instance, null) };
        }
        static void Postfix(GameData ___m_GameData) => Attach(___m_GameData);
        static void Finalizer(ReadContext? __state) => reading = __state;
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.LoadGameData))]
    static class TavernCheckpoint { static void Postfix(GameData __result) => Attach(__result); }

    [HarmonyPatch]
    static class ReadJson
    {
        static System.Reflection.MethodBase TargetMethod() => AccessTools.FirstMethod(typeof(SaveManager),
            m => m.Name == nameof(SaveManager.Load) && !m.IsGenericMethod && m.ReturnType == typeof(string));
        static void Postfix(string __0, string __result)
        {
            if (reading is null || __0 != reading.Path) return;
            reading.Selected = null;
            // The text search skips parsing for saves that never held the field, and malformed
            // JSON just leaves Selected null.
            if (string.IsNullOrEmpty(__result) || !__result.Contains($"\"{Key}\"")) return;
            try { reading.Selected = JsonConvert.DeserializeObject<Envelope>(__result); }
            catch (JsonException) { }
        }
    }

    [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.Load))]
    static class Restore
    {
        static void Prefix(GameData ___m_GameData)
            => Plugin.Reset(___m_GameData != null && Checkpoints.TryGetValue(___m_GameData, out var c) ? c : null);
    }

    [HarmonyPatch]
    static class WriteScope
    {
        static System.Reflection.MethodBase[] TargetMethods() => new[] {
            AccessTools.Method(typeof(GameDataManager), nameof(GameDataManager.Save)),
            AccessTools.Method(typeof(TavernSaveManager), nameof(TavernSaveManager.Save)) };
        static void Prefix(object __instance, out (OrderBook?, string?) __state)
        {
            __state = (writing, writePath);
            writePath = (string)AccessTools.Method(__instance.GetType(), "GetPath").Invoke(__instance, null);
            if (__instance is TavernSaveManager t)
            {
                var g = t.GetGameData();
                // Tavern saves write the book checkpointed for their game data, not the live
                // Plugin.Book.
                writing = g != null && Checkpoints.TryGetValue(g, out var c) ? c : null;
            }
            else writing = Plugin.Book;
        }
        static void Finalizer((OrderBook?, string?) __state)
            => (writing, writePath) = ((OrderBook?, string?))__state;
    }

    [HarmonyPatch(typeof(SaveManager), nameof(SaveManager.Save), new[] { typeof(string), typeof(string) })]
    static class WriteJson
    {
        static void Prefix(string __0, ref string __1)
        {
            // Skips writing when the book has nothing pending and no spent entries.
            if (writing is null || __0 != writePath || (!writing.Pending && writing.spent.Count == 0)) return;
            int i = __1.LastIndexOf('}');
            // Inserts before the last closing brace, so {"a":1} becomes
            // {"a":1,"caravanCommissionsV1":{...}}.
            if (i >= 0) __1 = __1.Insert(i, $",\"{Key}\":" + JsonUtility.ToJson(writing));
        }
    }
}
