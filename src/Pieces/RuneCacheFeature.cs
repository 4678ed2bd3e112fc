using Hoard.Pure;

namespace Hoard.Pieces
{
	/// <summary>
	/// Optional Rune Cache feature, not Core: its rules patch failing leaves the piece registered but
	/// not buildable.
	/// </summary>
	sealed class RuneCacheFeature : IFeature
	{
		public string Name { get { return "RuneCache"; } }
		public bool Core { get { return false; } }

		// Set by Patch: whether the Rune Cache rules installed.
		internal static bool RulesReady { get; private set; }

		public void Init() {}

		/// <summary>
		/// RulesReady is read here, so Patch must run first. Otherwise the piece registers as not
		/// buildable.
		/// </summary>
		public void RegisterPrefabs() { RuneCachePiece.Register(this, RulesReady); }

		public string Patch( HarmonyLib.Harmony harmony )
		{
			string fail = RuneCacheRules.Patch(harmony);
			RulesReady = fail == null;
			return fail;
		}
	}
}
