/*
 * Keeps a lit flag in each heater's networked object data and lets players flip it with the use
 * key. Interact sends an RPC with the inverse of the current flag, and only the owning instance
 * writes it. Each enabled copy checks the flag every half second to show or hide the embers. A
 * static list of enabled heaters lets other code ask whether a lit heater lies within Range of a
 * point.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TelvaTia.Pieces;

/// <summary>
/// Floor heater logic. The status is appended to the heater's own hover text and
/// one button controls it. Toggling is server state (LitKey) so every client sees
/// the same ember bed.
/// </summary>
internal sealed class FloorHeaterControl : MonoBehaviour, Interactable, Hoverable
{
	/// <summary>
	/// Compared as a squared distance, so 10 m becomes 100.
	/// </summary>
	internal const float Range = 10f;

	private const string LitKey = "Landebex_floor_heater_lit";
	private const string SetLitRpc = "Landebex_floor_heater_set_lit";

	/// <summary>
	/// Filled in OnEnable and emptied in OnDisable, so searches see only enabled heaters.
	/// </summary>
	private static readonly List<FloorHeaterControl> Loaded = new List<FloorHeaterControl>();

	public GameObject m_embers;

	private ZNetView _nview;
	private Piece _piece;

	private void Awake()
	{
		_nview = GetComponent<ZNetView>();
		_piece = GetComponent<Piece>();
		if (_nview != null && _nview.GetZDO() != null)
		{
			_nview.Register<bool>(SetLitRpc, RPC_SetLit);
		}
	}

	private void OnEnable()
	{
		Loaded.Add(this);
		InvokeRepeating(nameof(UpdateEmbers), 0f, 0.5f);
	}

	private void OnDisable()
	{
		Loaded.Remove(this);
		CancelInvoke(nameof(UpdateEmbers));
	}

	internal bool IsLit
	{
		// Reads false when the key was never set.
		get { return _nview != null && _nview.IsValid() && _nview.GetZDO().GetBool(LitKey, false); }
	}

	internal static bool IsLitHeaterNear(Vector3 point)
	{
		foreach (FloorHeaterControl heater in Loaded)
		{
			// The null test skips destroyed heaters still listed, and the cheap distance test runs
			// before the ZDO lookup.
			if (heater != null
				&& (heater.transform.position - point).sqrMagnitude <= Range * Range
				&& heater.IsLit)
			{
				return true;
			}
		}
		return false;
	}

	private void UpdateEmbers()
	{
		bool lit = IsLit;
		if (m_embers != null && m_embers.activeSelf != lit)
		{
			m_embers.SetActive(lit);
		}
	}

	public bool Interact(Humanoid user, bool hold, bool alt)
	{
		if (hold || _nview == null || !_nview.IsValid())
		{
			return false;
		}
		if (!PrivateArea.CheckAccess(transform.position))
		{
			return true; // claim the click; the area warning already fired
		}
		// The new value comes from this client's current view of IsLit.
		_nview.InvokeRPC(SetLitRpc, !IsLit);
		return true;
	}

	private void RPC_SetLit(long sender, bool lit)
	{
		// Non-owners ignore the call, so one writer sets the flag.
		if (_nview.IsOwner())
		{
			_nview.GetZDO().Set(LitKey, lit);
		}
	}

	public bool UseItem(Humanoid user, ItemDrop.ItemData item)
	{
		return false;
	}

	public string GetHoverText()
	{
		if (_nview == null || !_nview.IsValid())
		{
			return string.Empty;
		}

		bool lit = IsLit;
		int warmed = CountFloorsInRange();
		// With lit and warmed = 1 this reads "On: warming 1 coop floor within 10m"; 0 or 2 gets
		// "floors".
		string status = lit
			? string.Format("On: warming {0} coop floor{1} within {2:0}m", warmed, warmed == 1 ? "" : "s", Range)
			: string.Format("Off ({0} coop floor{1} in range)", warmed, warmed == 1 ? "" : "s");

		return Localization.instance.Localize(
			GetHoverName() + "\n" + status + "\n[<color=yellow><b>$KEY_Use</b></color>] " + (lit ? "Turn off" : "Turn on"));
	}

	public string GetHoverName()
	{
		if (_piece == null)
		{
			return string.Empty;
		}
		return Localization.instance.Localize(_piece.m_name);
	}

	public float GetHoverOffset()
	{
		return 0f;
	}

	private int CountFloorsInRange()
	{
		int count = 0;
		foreach (CoopFloorWarmth floor in CoopFloorWarmth.Loaded)
		{
			if (floor != null
				&& (floor.transform.position - transform.position).sqrMagnitude <= Range * Range)
			{
				count++;
			}
		}
		return count;
	}
}
