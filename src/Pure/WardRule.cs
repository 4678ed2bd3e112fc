using System.Collections.Generic;

namespace Hoard.Pure
{
	/// <summary>
	/// How a set of wards governs one position: a ward covers by horizontal distance under its
	/// radius. Outside every ward is fine; inside one you need its list.
	/// </summary>
	public static class WardRule
	{
		public static bool Covers( in WardInfo w, float x, float z )
		{
			if(!w.Enabled) return false;
			float dx = w.X - x;
			float dz = w.Z - z;
			// The comparison is strict, so a point exactly at the radius is outside. Height is
			// ignored.
			return System.Math.Sqrt(dx * dx + dz * dz) < w.Radius;
		}

		/// <summary>A player is granted by a ward they created or are permitted on.</summary>
		public static bool Grants( in WardInfo w, long playerId )
		{
			// Id 0 is never granted, even by a ward whose creator is 0.
			if(playerId == 0) return false;
			if(w.Creator == playerId) return true;
			if(w.Permitted != null)
				foreach(long p in w.Permitted)
					if(p != 0L && p == playerId) return true;
			return false;
		}

		/// <summary>
		/// True if the position is reachable: claimed by no ward, or granted by a covering ward.
		/// Covered but never granted means refuse.
		/// </summary>
		public static bool Allows( IReadOnlyList<WardInfo> wards, float x, float z, long playerId )
		{
			bool warded = false;
			for(int i = 0; i < wards.Count; i++)
			{
				WardInfo w = wards[i];
				if(!Covers(in w, x, z)) continue;
				// One granting ward is enough, even when other covering wards would refuse.
				if(Grants(in w, playerId)) return true;
				warded = true;
			}
			return !warded;
		}
	}
}
