using UnityEngine;

namespace TelvaTia.Pieces;

/// <summary>
/// Material pick for the lantern glass. Watches an object that is active while
/// the lantern is lit and only swaps the render material when that state changes.
/// </summary>
public class LanternGlass : MonoBehaviour
{
	public GameObject m_litWhileActive;
	public MeshRenderer m_renderer;
	public Material m_lit;
	public Material m_unlit;

	/// <summary>
	/// Whether m_wasLit holds the last lit state applied; false until the first
	/// Update sets it. Cached so sharedMaterial is not reassigned every frame.
	/// </summary>
	private bool m_known;
	private bool m_wasLit;

	private void Update()
	{
		if (m_litWhileActive == null || m_renderer == null)
		{
			return;
		}

		// activeInHierarchy also reads unlit when a parent object is inactive.
		bool lit = m_litWhileActive.activeInHierarchy;
		if (m_known && lit == m_wasLit)
		{
			return;
		}

		m_known = true;
		m_wasLit = lit;
		// Setting sharedMaterial swaps the material without creating a per-renderer instance.
		m_renderer.sharedMaterial = lit ? m_lit : m_unlit;
	}
}
