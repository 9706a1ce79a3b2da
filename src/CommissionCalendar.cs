using UnityEngine;

namespace CaravanCommissions;

/// <summary>
/// Reports the day of a pending commission delivery while a run is in progress.
/// </summary>
public static class CommissionCalendar
{
    public static bool TryGetPendingDelivery(out int visitDay)
    {
        // The day stays -1 whenever false is returned.
        visitDay = -1;
        var game = SuperFantasyKingdom.GameManager.Instance;
        // Unity's null check on game also catches a destroyed manager.
        if (!Plugin.Book.Pending || !game || !game.IsGameRunning() || game.IsUnloading() || game.IsGameOver() || !Plugin.IsCurrentRun)
            return false;

        visitDay = Plugin.ConfirmedDeliveryDay();
        return true;
    }
}
