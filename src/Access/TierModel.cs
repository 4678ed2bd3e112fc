using UnityEngine;

namespace Hoard.Access
{
    // One tier look of the vault: the holder it is built into and the vanilla prefab parts cloned there.
    internal sealed class TierModel
    {
        /// <summary>The holder's name under the vault (HoardTierModel finds it by this).</summary>
        public string Child;
        /// <summary>The vanilla prefab the parts are cloned from.</summary>
        public string Prefab;
        /// <summary>Child paths inside the prefab (Transform.Find), cloned at their local poses.</summary>
        public string[] Paths;
        /// <summary>Half the model's footprint (x, z) at holder scale, for placing the coin stacks.</summary>
        public Vector2 Half;
    }
}
