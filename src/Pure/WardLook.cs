using System;
using System.Collections.Generic;

namespace Hoard.Pure
{
	/// <summary>
	/// Wards around a position, scanned per 64 m zone, cached for the configured period and shared by
	/// every viewer in that zone.
	/// </summary>
	public sealed class WardLook
	{
		/// <summary>
		/// Hard cap on cached zones: a moving viewer touches ever new zones. Cleared wholesale at the
		/// cap; the cache rebuilds itself by scanning again.
		/// </summary>
		public const int MaxZones = 1024;

		// Floor division into 64 m zones centred on multiples of 64; the offset keeps the cast's
		// truncation toward zero from folding negative zones onto their positive neighbours.
		public static int ZoneOf( float v ) { return (int)((float)(( v + 32d ) / 64d) + 64000f) - 64000; }

		/// <summary>
		/// Called with a zone column and row. A null result is cached as an empty list, so callers
		/// never see null.
		/// </summary>
		readonly Func<int, int, IReadOnlyList<WardInfo>> _scanZone;
		readonly Func<double> _clock;
		readonly double _period;
		readonly Dictionary<long, Zone> _zones = new Dictionary<long, Zone>();

		public WardLook( Func<int, int, IReadOnlyList<WardInfo>> scanZone, Func<double> clock, double periodSeconds )
		{
			if(scanZone == null) throw new ArgumentNullException("scanZone");
			if(clock == null) throw new ArgumentNullException("clock");
			_scanZone = scanZone;
			_clock    = clock;
			_period   = periodSeconds;
		}

		/// <summary>Scans taken (not the zone count).</summary>
		public int Scans      { get; private set; }
		public int CachedZones { get { return _zones.Count; } }

		public void Clear() { _zones.Clear(); }

		/// <summary>
		/// The wards visible from (x,z): the zone scans unioned over a (2*ring+1)^2 block — the viewer's
		/// zone plus <paramref name="ring"/> full ring(s) around it.
		/// </summary>
		public List<WardInfo> Around( float x, float z, int ring )
		{
			int col = ZoneOf(x);
			int row = ZoneOf(z);
			// A negative ring counts as 0, which is the viewer's zone alone. Ring 1 covers 3x3 = 9
			// zones and ring 2 covers 25.
			int n = ring < 0 ? 0 : ring;
			double now = _clock();
			// The sweep stops unbounded growth while viewers drift through.
			if(_zones.Count > MaxZones) _zones.Clear();
			List<WardInfo> all = new List<WardInfo>();
			for(int j = -n; j <= n; j++)
				for(int i = -n; i <= n; i++)
					all.AddRange(ZoneWards(col + j, row + i, now));
			return all;
		}

		IReadOnlyList<WardInfo> ZoneWards( int x, int z, double now )
		{
			// The cast to uint stops a negative z from sign-extending over x's high bits. For
			// example, x=1, z=-1 gives 0x00000001_FFFFFFFF.
			long key = ((long)x << 32) | (uint)z;
			Zone cached;
			// An entry younger than the period is reused. If the period is zero or negative, every
			// call rescans.
			if(_zones.TryGetValue(key, out cached) && now - cached.At < _period)
				return cached.Wards;
			// A stale entry keeps its Zone object and is refreshed in place.
			if(cached == null) cached = new Zone();
			cached.Wards = _scanZone(x, z) ?? new WardInfo[0];
			cached.At    = now;
			_zones[key]  = cached;
			Scans++;
			return cached.Wards;
		}

		/// <summary>
		/// What a viewer at (x,z) sees, plus the tier to charge.
		/// </summary>
		public (StoreChoice.Choice choice, int tier) Resolve(
			float x, float z, int ring, long viewer, StoresTable table, WardSettings settings )
		{
			StoreChoice.Choice c = StoreChoice.Resolve(
				Around(x, z, ring), x, z, viewer,
				table != null ? (Func<StoreBinding, StoreLookup?>)table.Lookup : NoStores,
				settings ?? WardSettings.Defaults);
			return (c, TierOf(c, table));
		}

		/// <summary>The configured tier of a resolved target; 0 when there is no table or no store.</summary>
		public static int TierOf( StoreChoice.Choice c, StoresTable table )
		{
			return (table != null && c.HasStore) ? table.TierOf(c.StoreId) : 0;
		}

		/// <summary>
		/// Lookup without a stores table: only the general store resolves, at tier 0.
		/// </summary>
		public static StoreLookup? NoStores( StoreBinding b )
		{
			return b.Kind == BindingKind.Shared ? new StoreLookup(0, 0L, 0L) : (StoreLookup?)null;
		}

		/// <summary>
		/// Whose shelf, for display: the owner's name, else the viewer's own name when the viewer owns
		/// it, else a neutral "player" label with the id.
		/// </summary>
		public static string OwnerLabel( StoreChoice.Choice c, long viewer, string viewerName )
		{
			if(!string.IsNullOrEmpty(c.OwnerName)) return c.OwnerName;
			// An owner id of 0 never matches, so an unowned shelf is never labelled with the
			// viewer's name.
			if(c.Owner != 0L && c.Owner == viewer && !string.IsNullOrEmpty(viewerName)) return viewerName;
			return "player " + c.Owner;
		}

		/// <summary>
		/// The hover token for a resolved target. `words` are the fill values for the token;
		/// `off` says the target is a ward whose ward is off.
		/// </summary>
		public static string HoverToken(
			StoreChoice.Choice c, long viewer, string viewerName, out string[] words, out bool off )
		{
			// Only a ward target can be "off". Other kinds always report false.
			off = c.Kind == ViewKind.Ward && c.WardOff;
			switch(c.Kind)
			{
				case ViewKind.Ward:
					words = new string[] { OwnerLabel(c, viewer, viewerName) };
					return "$hoard_hover_ward";
				case ViewKind.Personal:
					words = new string[0];
					return "$hoard_hover_personal";
				default:
					words = new string[0];
					return "$hoard_hover_shared";
			}
		}

		sealed class Zone
		{
			public double At;
			public IReadOnlyList<WardInfo> Wards = new WardInfo[0];
		}
	}
}
