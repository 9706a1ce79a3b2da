using UnityEngine;
using UnityEngine.EventSystems;

namespace CaravanCommissions;

// Border and Cancel events for direct mouse/gamepad focus inside the panel being closed.
internal sealed class PanelInput : MonoBehaviour, ICancelHandler, ISelectHandler, IDeselectHandler
{
	internal CommissionPanel Owner;
	internal GameObject FocusBorder;

	public void OnSelect(BaseEventData e) => FocusBorder.SetActive(true);
	public void OnDeselect(BaseEventData e) => FocusBorder.SetActive(false);
	public void OnCancel(BaseEventData e)
	{
		if (Owner != null) Owner.Back();
		// Consumes the cancel event so no other handler acts on the same press.
		e.Use();
	}
}
