/*
 * Shows or hides a hint row for one input action. It picks the first control of the action that
 * belongs to the player's devices and whose binding fits the current control scheme. Gamepads get
 * a button prompt sprite; other devices, or a pad with no sprite for the path, get the bracketed
 * binding name. The last shown control, binding index and path are cached so the sprite and text
 * are rebuilt only when one of them changes. Hide clears the cached control so the next visible
 * Refresh redraws. Refresh returns whether the row is shown.
 */
using SuperFantasyKingdom;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.DualShock;
using UnityEngine.UI;

namespace CaravanCommissions;

internal sealed class PoolShortcutHint
{
	private readonly RectTransform row;
	private readonly TMP_Text keyName;
	private readonly Image glyph;
	private InputControl displayedControl;
	private string displayedPath;
	/// <summary>
	/// -1 means no binding has been shown yet.
	/// </summary>
	private int displayedBinding = -1;
	internal PoolShortcutHint(RectTransform row, TMP_Text keyName, Image glyph)
	{
		this.row = row;
		this.keyName = keyName;
		this.glyph = glyph;
	}
	internal bool Refresh(InputAction action, PlayerInput player, GamepadManager pad)
	{
		var scheme = player?.currentControlScheme;
		if (action == null || !action.enabled || string.IsNullOrEmpty(scheme)) return Hide();
		foreach (var control in action.controls)
		{
			if (!player.devices.Contains(control.device)) continue;
			var index = action.GetBindingIndexForControl(control);
			if (index < 0 || !SupportsScheme(action.bindings[index].groups, scheme)) continue;
			var path = action.bindings[index].effectivePath;
			if (displayedControl != control || displayedBinding != index || displayedPath != path)
			{
				displayedControl = control;
				displayedBinding = index;
				displayedPath = path;
				// Counts as a controller when the device is a DualShock, or a Gamepad whose layout
				// derives from Gamepad or XInputController.
				var controller = control.device is DualShockGamepad
					|| control.device is Gamepad && (InputSystem.IsFirstLayoutBasedOnSecond(control.device.layout, "Gamepad") || InputSystem.IsFirstLayoutBasedOnSecond(control.device.layout, "XInputController"));
				glyph.sprite = controller ? pad.GetButtonPrompt(path, false) : null;
				glyph.enabled = glyph.sprite != null;
				keyName.text = glyph.enabled ? "" : $"[{action.GetBindingDisplayString(index)}]";
			}
			row.gameObject.SetActive(true);
			return true;
		}
		return Hide();
	}
	private bool Hide()
	{
		row.gameObject.SetActive(false);
		displayedControl = null;
		return false;
	}
	/// <summary>
	/// An empty groups string means the binding applies to every scheme. Otherwise the groups are
	/// split on ';' and compared ignoring case, so "Keyboard;Gamepad" matches the scheme "gamepad".
	/// </summary>
	private static bool SupportsScheme(string groups, string scheme)
	{
		if (string.IsNullOrEmpty(groups)) return true;
		foreach (var group in groups.Split(';')) if (string.Equals(group, scheme, StringComparison.OrdinalIgnoreCase)) return true;
		return false;
	}
}
