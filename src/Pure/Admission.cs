namespace Hoard.Pure
{
    /// <summary>
    /// Point-in-time facts about one item, as watchers and capture paths see
    /// them. The transports fill these in; what may enter a store is decided
    /// from them here.
    /// </summary>
    public struct AdmissionFacts
    {
        /// <summary>Is the Epic Loot API available? Without it a hoard cannot classify items.</summary>
        public bool ApiAvailable;
        /// <summary>API-confirmed magical (rolled magic item effects)</summary>
        public bool IsMagic;
        /// <summary>API-confirmed unidentified (not yet opened)</summary>
        public bool IsUnidentified;
        /// <summary>Weapon or armour (an item the game lets the player equip)</summary>
        public bool IsEquipable;
        /// <summary>API-confirmed enchanting rune</summary>
        public bool IsRunestone;
        /// <summary>API-confirmed enchanting material other than a runestone</summary>
        public bool IsShardStone;
        /// <summary>Enchanting material the API did not classify as one of the above</summary>
        public bool IsMaterial;
        /// <summary>Everything that goes to the rune cache, whatever the API named it</summary>
        public bool IsEnchantingMaterial => IsRunestone || IsShardStone || IsMaterial;
    }

    /// <summary>
    /// A default Verdict has Accept false and a null Reason, so only Ok and No(...) give the shape
    /// the rest of the code expects.
    /// </summary>
    public readonly struct Verdict
    {
        public static readonly Verdict Ok = new Verdict(true, "");
        public readonly bool Accept;
        /// <summary>Localization key for the refusal; empty when accepted.</summary>
        public readonly string Reason;

        Verdict(bool accept, string reason) { Accept = accept; Reason = reason; }
        public static Verdict No(string reason) { return new Verdict(false, reason); }

        public override string ToString() { return Accept ? "accept" : "refuse " + Reason; }
    }

    public static class Admission
    {
        public const string RefuseNoEpicLoot = "$hoard_refuse_noepicloot";
        public const string RefuseMaterial = "$hoard_refuse_material";
        public const string RefuseUnidentified = "$hoard_refuse_unidentified";
        public const string RefusePlain = "$hoard_refuse_plain";
        public const string RefuseNotEquipment = "$hoard_refuse_notequipment";
        public const string RefuseRuneCache = "$hoard_refuse_runecache";

        /// <summary>
        /// May an item enter the Hoard? Only identified, magic equipment while
        /// the Epic Loot API is available; enchanting materials are refused.
        /// </summary>
        public static Verdict ForHoard(in AdmissionFacts f)
        {
            // The checks run in a fixed order and the first one that fails names the refusal. So
            // an unidentified magic sword gets RefuseUnidentified, not RefusePlain.
            if (!f.ApiAvailable) return Verdict.No(RefuseNoEpicLoot);
            // Materials are tested before the equipment check, so a runestone gets the material
            // refusal rather than "not equipment".
            if (f.IsEnchantingMaterial) return Verdict.No(RefuseMaterial);
            if (f.IsUnidentified) return Verdict.No(RefuseUnidentified);
            if (!f.IsEquipable) return Verdict.No(RefuseNotEquipment);
            if (!f.IsMagic) return Verdict.No(RefusePlain);
            return Verdict.Ok;
        }

        /// <summary>
        /// A Rune Cache holds enchanting materials only. Without the API
        /// nothing can be classified, so everything is accepted.
        /// </summary>
        public static Verdict ForRuneCache(in AdmissionFacts f)
        {
            if (!f.ApiAvailable) return Verdict.Ok;
            // IsEnchantingMaterial includes IsMaterial, so a material the API left unclassified
            // still goes to the cache.
            if (!f.IsEnchantingMaterial) return Verdict.No(RefuseRuneCache);
            return Verdict.Ok;
        }
    }
}
