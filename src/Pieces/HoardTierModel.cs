using System;
using System.Collections.Generic;
using Hoard.Access;
using Hoard.Pure;
using UnityEngine;

namespace Hoard.Pieces
{
    // The vault's visible tiers: one holder per model under the piece, ONE of them on, plus the coin
    // stacks and the pile. The tier is the client's ward choice at the piece's position. A rotation over
    // the live instances re-checks a few per frame, each at most once a second; RefreshAll makes every
    // instance due.
    internal sealed class HoardTierModel : MonoBehaviour
    {
        /// <summary>
        /// Only non-headless instances join, and OnDestroy takes them out.
        /// </summary>
        internal static readonly List<HoardTierModel> Live = new List<HoardTierModel>();
        static int _cursor;

        Transform[] _groups = Array.Empty<Transform>();
        readonly Transform[] _stacks = new Transform[3];
        Transform _pile;
        /// <summary>
        /// -1 matches no tier, so the first Apply always shows.
        /// </summary>
        int _shown = -1;
        float _due;

        internal int Shown => _shown;

        // The holders TierVisuals built, found by name.
        void Awake()
        {
            TierModel[] models = Keys.TierModels;
            _groups = new Transform[models.Length];
            for (int i = 0; i < models.Length; i++) _groups[i] = transform.Find(models[i].Child);
            Transform coins = transform.Find("Coins");
            for (int i = 0; i < _stacks.Length; i++) _stacks[i] = coins != null ? coins.Find("Stack" + (i + 1)) : null;
            _pile = coins != null ? coins.Find("Pile") : null;

            // Headless instances are disabled and never listed, and Start skips them.
            if (PieceKit.Headless) { enabled = false; return; }
            Live.Add(this);
        }

        void OnDestroy() { Live.Remove(this); }

        void Start()
        {
            if (!enabled) return;
            Apply();
        }

        internal void Apply()
        {
            _due = Time.time + 1f;
            // Item2 of the client's ward choice is the tier.
            int tier = Wards.ClientChoice(transform.position).Item2;
            if (tier != _shown) Show(tier);
        }

        // Up to eight instances per frame, round-robin; each only once it is due.
        internal static void TickAll()
        {
            int n = Live.Count;
            if (n == 0) return;
            float now = Time.time;
            int steps = Math.Min(8, n);
            for (int step = 0; step < steps; step++)
            {
                // The modulo keeps the cursor in range after Live shrinks. With 20 instances and 8
                // a frame, each is visited every 2.5 frames, but applied at most once a second.
                _cursor = (_cursor + 1) % n;
                HoardTierModel h = Live[_cursor];
                if (h == null || !h.enabled || now < h._due) continue;
                h.Apply();
            }
        }

        void Show(int tier)
        {
            TierLook look = TierLook.For(tier);
            // A tier beyond the last model uses the last holder.
            int g = Math.Min(look.Group, _groups.Length - 1);
            while (g > 0 && (_groups[g] == null || _groups[g].childCount == 0)) g--;   // degrade, never blank out

            for (int i = 0; i < _groups.Length; i++)
                if (_groups[i] != null) _groups[i].gameObject.SetActive(i == g);

            // The coins stand around the shown model, spread by its half size.
            Vector2 half = Keys.TierModels[Math.Max(0, g)].Half;
            for (int i = 0; i < _stacks.Length; i++)
            {
                Transform h = _stacks[i];
                if (h == null) continue;
                // A stack shows only when it has a mesh, so a failed coin clone stays hidden.
                bool on = i < look.Stacks && h.childCount > 0;
                if (on)
                {
                    Vector4 s = Keys.CoinStackSpots[i];
                    // Spot x and y scale by the half size, and z and w offset. For example
                    // s=(1,-1,0.1,0) with half (0.5,0.4) gives (0.6, 0, -0.4).
                    h.localPosition = new Vector3(s.x * half.x + s.z, 0f, s.y * half.y + s.w);
                    h.localRotation = Quaternion.Euler(0f, Keys.CoinStackYaw[i], 0f);
                }
                h.gameObject.SetActive(on);
            }
            if (_pile != null) _pile.gameObject.SetActive(look.Pile && _pile.childCount > 0);
            // The requested tier is stored, not the degraded group, so a stepped-down look isn't
            // redrawn every second.
            _shown = tier;
        }

        // A settings or store change: marks every instance due.
        internal static void RefreshAll()
        {
            // A due time of zero applies on the next TickAll visit.
            foreach (HoardTierModel h in Live) if (h != null) h._due = 0f;
        }
    }
}
