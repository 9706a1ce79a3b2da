// Stand-in for the game's SuperFantasyKingdom.Tavern namespace: the tavern's own save file, which
// holds a copy of a run's data between runs.
using System.Runtime.CompilerServices;

namespace SuperFantasyKingdom.Tavern
{
    public class TavernSaveManager
    {
        private GameData m_GameData;
        /// <summary>Stand-in only: the tavern slot's file, which the game builds from its save folder.</summary>
        public string SlotPath { get; set; }
        private string GetPath() => SlotPath;
        public GameData GetGameData() => m_GameData;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Load() => m_GameData = SaveManager.LoadGameData(GetPath());
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Save()
        {
            if (m_GameData != null) SaveManager.Save(GetPath(), UnityEngine.JsonUtility.ToJson(m_GameData), false);
        }
    }
}
