using System.Collections.Generic;
using UnityEngine;

namespace TelvaTia.Pieces
{
    /// <summary>
    /// Once a second, shows the warmth object while a lit floor heater is near and
    /// hides it otherwise.
    /// </summary>
    internal sealed class CoopFloorWarmth : MonoBehaviour
    {
        private const float CheckInterval = 1f;

        // Every enabled instance.
        internal static readonly List<CoopFloorWarmth> Loaded = new List<CoopFloorWarmth>();
        public GameObject m_warmth;

        private void OnEnable()
        {
            Loaded.Add(this);
            // A random first delay within one interval spreads the checks of many floors across
            // the second instead of one frame.
            InvokeRepeating(nameof(Check), Random.Range(0f, CheckInterval), CheckInterval);
        }

        private void OnDisable()
        {
            Loaded.Remove(this);
            CancelInvoke(nameof(Check));
        }

        private void Check()
        {
            if (m_warmth == null) return;
            bool warm = FloorHeaterControl.IsLitHeaterNear(transform.position);
            // SetActive is called only when the state changes.
            if (m_warmth.activeSelf != warm) m_warmth.SetActive(warm);
        }
    }
}
