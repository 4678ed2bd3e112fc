using HarmonyLib;

namespace Hoard;

/// <summary>
/// One independently failing part of the plug-in. Plugin runs Init in Awake, Patch in Start and
/// RegisterPrefabs once the vanilla prefabs exist; a throw or a failure reason goes to Health.
/// </summary>
internal interface IFeature
{
    string Name { get; }

    /// <summary>A Core feature that fails turns the whole Hoard off (Health.CoreOk).</summary>
    bool Core { get; }

    void Init();

    void RegisterPrefabs();

    /// <summary>Null when installed, otherwise the reason the feature is off.</summary>
    string Patch(Harmony harmony);
}
