// Stand-in for the game's SuperFantasyKingdom.Buildings namespace: building types and a city
// building with its resource storage.
namespace SuperFantasyKingdom.Buildings
{
    public enum BuildingType { None, Townhall, Warehouse, Treasury }

    public class BuildingCity
    {
        private readonly ResourceStorage m_Storage = new ResourceStorage();
        public BuildingCity(BuildingType type) { Type = type; }
        public BuildingType Type { get; }
        public ResourceStorage GetStorage() => m_Storage;
        /// <summary>Removes the packet from storage and hands it over; null when it is not stored.</summary>
        public ResourcePacket TakeResourcePacket(int identifier, bool notify) => m_Storage.Remove(identifier);
        public void AddResourcePacket(ResourcePacket packet, bool notify) => m_Storage.AddResourcePacket(packet, notify);
    }
}
