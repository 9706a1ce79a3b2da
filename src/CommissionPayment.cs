/*
 * Charges a commission's three-unit price, either from live storage or from a starting-stock
 * dictionary. Take removes the first three eligible units through a caller hook and checks each
 * removal against storage. If any step fails or throws, it rolls back every packet it touched.
 */
using SuperFantasyKingdom;

namespace CaravanCommissions;

// Promising an item is committing to the task of delivering it. The order is ordinary work (provisions at
// the table); the delivery itself costs three units, so unpromised resources remain spendable meanwhile.
internal static class CommissionPayment
{
	internal const int Price = 3;

	/// <summary>
	/// Only unreserved packets of the requested type holding exactly one unit count, so a packet of
	/// two units is never used toward the price.
	/// </summary>
	internal static ResourcePacket[] Units(IEnumerable<ResourcePacket> packets, ResourceType type) =>
		packets.Where(p => p is not null && !p.IsReserved() && p.GetResourceType() == type && p.GetAmount() == 1).ToArray();

	internal static bool Take(ResourcePacket[] units, ResourceStorage storage,
		Func<int, ResourcePacket> take, Action<ResourcePacket> restore)
	{
		if (units.Length < Price) return false;
		var taken = new List<ResourcePacket>(Price);
		var charged = false;
		try
		{
			foreach (var packet in units.Take(Price))
			{
				if (packet.IsReserved() || storage.GetResourcePacket(packet.GetIdentifier()) != packet) return false;
				// Recorded before the take hook runs, so a throw from the hook still leaves this
				// packet in the refund list.
				taken.Add(packet);
				var destroyed = take(packet.GetIdentifier());
				if (destroyed != packet)
				{
					// A different packet came back; it is queued for refund as well, so storage
					// loses nothing.
					if (destroyed != null) taken.Add(destroyed);
					return false;
				}
			}
			// Succeeds only when all three packets are really gone from storage; otherwise charged
			// stays false and the finally block refunds them.
			return charged = taken.All(packet => storage.GetResourcePacket(packet.GetIdentifier()) == null);
		}
		catch (Exception error)
		{
			Plugin.Log?.LogWarning("Commission payment hook failed: " + error.Message);
			return false;
		}
		finally
		{
			if (!charged) foreach (var packet in taken)
			{
				if (storage.GetResourcePacket(packet.GetIdentifier()) == null)
				{
					try { restore(packet); }
					catch (Exception error) { Plugin.Log?.LogWarning("Commission refund hook failed: " + error.Message); }
					// If the restore hook threw or left the packet out, it is put back into
					// storage directly.
					if (storage.GetResourcePacket(packet.GetIdentifier()) == null) storage.AddResourcePacket(packet, false);
				}
			}
		}
	}

	internal static bool TakeStarting(Dictionary<ResourceType, int> stock, ResourceType type)
	{
		// Example: a stock of 5 drops to 2 and returns true; a stock of 2, or a missing type,
		// returns false and leaves the dictionary unchanged.
		if (!stock.TryGetValue(type, out var count) || count < Price) return false;
		stock[type] = count - Price;
		return true;
	}
}
