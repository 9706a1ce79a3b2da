/*
 * Loads the mod's frame, rim and per-kingdom artwork from PNGs embedded in the assembly, and
 * reports whether a commission delivery is pending and on which day. Shared sprites load lazily on
 * first use, and per-kingdom pairs are cached after their first lookup. TryGetPendingDelivery
 * checks game and run state before asking the plugin for the confirmed day.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
namespace CaravanCommissions {
    internal static class ChoiceFrame {
        /// <summary>
        /// Lazy also keeps a null result, so a missing resource is not searched for again.
        /// </summary>
        private static readonly System.Lazy<Sprite> Art = new System.Lazy<Sprite>(() => Load("ChoiceFrame"));
        private static readonly System.Lazy<Sprite> Review = new System.Lazy<Sprite>(() => Load("ReviewFrame"));
        private static readonly System.Lazy<Sprite> Landscape = new System.Lazy<Sprite>(() => Load("KingdomInset"));
        private static readonly System.Lazy<Sprite> Nameplate = new System.Lazy<Sprite>(() => Load("NameplateInset"));
        private static readonly System.Lazy<Sprite> BronzeRim = new System.Lazy<Sprite>(() => Load("ChoiceFrameRim"));
        private static readonly System.Lazy<Sprite> SilverRim = new System.Lazy<Sprite>(() => Load("ReviewFrameRim"));
        private static readonly System.Lazy<Sprite> PreviousRim = new System.Lazy<Sprite>(() => Load("PreviousPoolRim"));
        private static readonly System.Lazy<Sprite> NextRim = new System.Lazy<Sprite>(() => Load("NextPoolRim"));
        private static readonly System.Collections.Generic.Dictionary<SuperFantasyKingdom.Races, (Sprite Landscape, Sprite Nameplate)> KingdomArt
            = new System.Collections.Generic.Dictionary<SuperFantasyKingdom.Races, (Sprite, Sprite)>();
        internal static Sprite Bronze => Art.Value;
        internal static Sprite Silver => Review.Value;
        internal static Sprite Rim(bool future) => future ? SilverRim.Value : BronzeRim.Value;
        internal static Sprite ArrowRim(bool previous) => previous ? PreviousRim.Value : NextRim.Value;
        internal static (Sprite Landscape, Sprite Nameplate) ForKingdom(SuperFantasyKingdom.Races kingdom) {
            // Falls back to the generic insets when a kingdom has no embedded image. The fallback
            // is cached too, so each kingdom's resources are looked up only once.
            if (!KingdomArt.TryGetValue(kingdom, out (Sprite, Sprite) art)) {
                art = (Load($"Kingdom{kingdom}") ?? Landscape.Value, Load($"Nameplate{kingdom}") ?? Nameplate.Value);
                KingdomArt.Add(kingdom, art);
            }
            return art;
        }
        /// <summary>
        /// Returns null when the resource is absent or fails to decode. LoadImage resizes the 2x2
        /// placeholder to the PNG's size, and with its last argument true it drops the CPU-side
        /// copy. HideAndDontSave keeps texture and sprite out of the hierarchy and safe from
        /// unused-asset unloading, and Point filtering keeps pixel art sharp.
        /// </summary>
        private static Sprite Load(string name) {
            using var input = typeof(ChoiceFrame).Assembly.GetManifestResourceStream($"CaravanCommissions.{name}.png");
            if (input == null) return null;
            using var memory = new System.IO.MemoryStream();
            input.CopyTo(memory);
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!ImageConversion.LoadImage(texture, memory.ToArray(), true)) { Object.Destroy(texture); return null; }
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.hideFlags = HideFlags.HideAndDontSave;
            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
            sprite.hideFlags = HideFlags.HideAndDontSave;
            return sprite;
        }
    }

    public static class CommissionCalendar {
        public static bool TryGetPendingDelivery(out int visitDay) {
            // visitDay stays -1 on every false return.
            visitDay = -1;
            SuperFantasyKingdom.GameManager manager = SuperFantasyKingdom.GameManager.Instance;
            if (!Plugin.Book.Pending || !manager || !manager.IsGameRunning() || manager.IsUnloading()
                || manager.IsGameOver() || !Plugin.IsCurrentRun) return false;
            visitDay = Plugin.ConfirmedDeliveryDay();
            return true;
        }
    }
}
