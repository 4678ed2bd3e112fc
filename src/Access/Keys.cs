using UnityEngine;

namespace Hoard.Access
{
    // The vault's fixed shape: its collider, a model per TierLook group (tiers 0-1, 2-3, 4-5, 6, 7),
    // and where the coin stacks stand around the shown model.
    internal static class Keys
    {
        public static readonly Vector3 VaultColliderSize = new Vector3(1.6f, 1.2f, 1.0f);
        public static readonly Vector3 VaultColliderCenter = new Vector3(0f, 0.6f, 0f);

        /// <summary>
        /// One per TierLook group; a group whose parts are missing shows the one below. The wooden
        /// chest carries the low tiers and the wardrobe the high ones; the coins and pile (TierLook)
        /// tell the tiers within a model apart.
        /// </summary>
        public static readonly TierModel[] TierModels =
        {
            new TierModel { Child = "Tier0", Prefab = "piece_chest_wood", Paths = new[] { "model" }, Half = new Vector2(0.5f, 0.35f) },
            new TierModel { Child = "Tier1", Prefab = "piece_chest_wood", Paths = new[] { "model" }, Half = new Vector2(0.5f, 0.35f) },
            new TierModel { Child = "Tier2", Prefab = "piece_chest_warderobe", Paths = new[] { "model" }, Half = new Vector2(0.6f, 0.4f) },
            new TierModel { Child = "Tier3", Prefab = "piece_chest_warderobe", Paths = new[] { "model" }, Half = new Vector2(0.6f, 0.4f) },
            new TierModel { Child = "Tier4", Prefab = "piece_chest_warderobe", Paths = new[] { "model" }, Half = new Vector2(0.6f, 0.4f) },
        };

        /// <summary>
        /// Per stack: x, y scale by the model's half size (x, z); z, w offset in metres. Stacks go
        /// front left, front right, then behind.
        /// </summary>
        public static readonly Vector4[] CoinStackSpots =
        {
            new Vector4(-1f, -1f, -0.15f, -0.1f),
            new Vector4(1f, -1f, 0.15f, -0.1f),
            new Vector4(0.6f, 1f, 0.1f, 0.15f),
        };

        /// <summary>Each stack's turn about the vertical axis (degrees).</summary>
        public static readonly float[] CoinStackYaw = { 15f, -30f, 70f };
    }
}
