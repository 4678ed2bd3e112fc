/*
 * Supplies the rarity colour, the rarity name and the decorated item name for display by calling
 * EpicLoot.API methods, which EnsureBound wraps as typed delegates on its first call. Each helper
 * is bound on its own through Try, so one missing method leaves the others working, and one log
 * line lists the bound helpers and another the failed ones. A call that throws at run time goes to
 * ElBridge.ReportCallFailure and the fallback is used. Colours are parsed from the returned HTML
 * strings and cached per rarity index until ResetColors.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Hoard.UI;

// EpicLoot.API's display helpers: the rarity colour, the rarity name and the
// decorated item name. Bound by name on the installed assembly, with the
// rarity colours cached. With EpicLoot absent the calls fall back to white,
// the rarity's number and the plain item name.
static class ElUi
{
    static Func<int, string>? _rarityColor;
    static Func<int, string>? _rarityName;
    static Func<ItemDrop.ItemData, string, string>? _decorated;

    public const int RarityCount = 6;
    /// <summary>
    /// Also holds the white fallback after a bad parse or a throw, so a failing index isn't asked
    /// again until ResetColors.
    /// </summary>
    static readonly Dictionary<int, Color> Colors = new Dictionary<int, Color>();

    internal static void EnsureBound()
    {
        if (_bound)
        {
            return;
        }

        // Set before binding, so a helper that failed is not tried again.
        _bound = true;
        Type? api = Hoard.EpicLoot.ElBridge.ApiType;
        if (api == null)
        {
            Log.Warn("bind", "failed EpicLoot display helpers: EpicLoot.API isn't bound; rarity colours are white and names plain");
            return;
        }

        List<string> ok = new List<string>();
        List<string> failed = new List<string>();
        Try(ok, failed, "GetRarityColorByIndex", () =>
            _rarityColor = Bind.Delegate<Func<int, string>>(Bind.Method(api, "GetRarityColorByIndex", new[] { typeof(int) }, typeof(string), true)));
        Try(ok, failed, "GetRarityDisplayNameByIndex", () =>
            _rarityName = Bind.Delegate<Func<int, string>>(Bind.Method(api, "GetRarityDisplayNameByIndex", new[] { typeof(int) }, typeof(string), true)));
        Try(ok, failed, "GetItemDecoratedName", () =>
            _decorated = Bind.Delegate<Func<ItemDrop.ItemData, string, string>>(Bind.Method(api, "GetItemDecoratedName", new[] { typeof(ItemDrop.ItemData), typeof(string) }, typeof(string), true)));

        if (ok.Count > 0)
        {
            Log.Info("bind", "ok EpicLoot display helpers: " + string.Join(", ", ok.ToArray()));
        }

        if (failed.Count > 0)
        {
            Log.Warn("bind", "failed EpicLoot display helpers: " + string.Join("; ", failed.ToArray()) + " (rarity colours fall back to white, names to the plain item name)");
        }
    }

    /// <summary>
    /// Runs one bind step and records its name in ok, or its name and innermost error in failed.
    /// </summary>
    static void Try(List<string> ok, List<string> failed, string name, Action bind)
    {
        try
        {
            bind();
            ok.Add(name);
        }
        catch (Exception ex)
        {
            failed.Add(name + ": " + Log.Innermost(ex));
        }
    }

    static bool _bound;

    internal static Color RarityColor(int rarity)
    {
        // Negative indices and an unbound helper give white without touching the cache.
        if (rarity < 0 || _rarityColor == null)
        {
            return Color.white;
        }

        if (Colors.TryGetValue(rarity, out Color cached))
        {
            return cached;
        }

        Color c = Color.white;
        try
        {
            // If the helper throws, c keeps the white set above; a string that doesn't parse also
            // ends as white, and either result is cached.
            if (!ColorUtility.TryParseHtmlString(_rarityColor(rarity), out c))
            {
                c = Color.white;
            }
        }
        catch (Exception ex)
        {
            Hoard.EpicLoot.ElBridge.ReportCallFailure(ex);
        }

        Colors[rarity] = c;
        return c;
    }

    internal static string RarityName(int rarity)
    {
        if (_rarityName != null)
        {
            try
            {
                string name = _rarityName(rarity);
                if (!string.IsNullOrEmpty(name))
                {
                    return Localization.instance.Localize(name);
                }
            }
            catch (Exception ex)
            {
                Hoard.EpicLoot.ElBridge.ReportCallFailure(ex);
            }
        }

        // Fallback is the index counted from one: rarity 0 reads "1".
        return (rarity + 1).ToString();
    }

    internal static string DecoratedName(ItemDrop.ItemData item)
    {
        if (_decorated != null)
        {
            try
            {
                // The second argument is passed as null.
                string name = _decorated(item, null!);
                if (!string.IsNullOrEmpty(name))
                {
                    return Localization.instance.Localize(name);
                }
            }
            catch (Exception ex)
            {
                Hoard.EpicLoot.ElBridge.ReportCallFailure(ex);
            }
        }

        // Without a usable decorated name the item's shared name is localized as it is.
        return Localization.instance.Localize(item.m_shared.m_name);
    }

    /// <summary>
    /// Clearing forces every rarity colour to be fetched and parsed again on its next use.
    /// </summary>
    internal static void ResetColors()
    {
        Colors.Clear();
    }
}
