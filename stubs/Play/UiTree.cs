// The start: plays the game's part. UiTree is the player's eyes on the screen: it lists the active
// objects under the canvas with their texts, buttons, input fields and filled inventory cells, and
// finds the one a name or a shown text points at.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Hoard.Play
{
    public static class UiTree
    {
        /// <summary>Prints the visible tree (from the object named <paramref name="from"/> when given).</summary>
        public static void Print(GameObject canvas, string from)
        {
            if (canvas == null) { Commands.Say("no screen (headless or dedicated)"); return; }
            Transform root = canvas.transform;
            if (!string.IsNullOrEmpty(from))
                root = Visible(canvas.transform).FirstOrDefault(t => string.Equals(t.name, from, StringComparison.OrdinalIgnoreCase));
            if (root == null) { Commands.Say("nothing visible named '" + from + "'"); return; }
            var lines = new List<string>();
            if (HasContent(root)) Walk(root, "", 0, lines);
            foreach (string l in lines) System.Console.WriteLine("[ui] " + l);
            if (lines.Count == 0) Commands.Say("nothing visible");
        }

        // One line per object worth showing; a chain of plain single-child objects prints as a/b/c.
        static void Walk(Transform t, string prefix, int depth, List<string> lines)
        {
            string info = Info(t.gameObject);
            List<Transform> kids = Leaf(t) ? new List<Transform>() : Children(t).Where(HasContent).ToList();
            if (info == null && kids.Count == 1 && depth > 0) { Walk(kids[0], prefix + t.name + "/", depth, lines); return; }
            lines.Add(new string(' ', depth * 2) + prefix + t.name + (info != null ? "  " + info : ""));
            foreach (Transform k in kids) Walk(k, "", depth + 1, lines);
        }

        static bool HasContent(Transform t) =>
            t.gameObject.activeInHierarchy && (Info(t.gameObject) != null || (!Leaf(t) && Children(t).Any(HasContent)));

        // An inventory cell is shown as one line (its item), never its parts.
        static bool Leaf(Transform t) => t.GetComponent<InventoryElement>() != null;

        static IEnumerable<Transform> Children(Transform t)
        {
            for (int i = 0; i < t.childCount; i++)
                if (t.GetChild(i).gameObject.activeSelf) yield return t.GetChild(i);
        }

        /// <summary>What a player sees on the object: text, button, field, item, or null for nothing.</summary>
        static string Info(GameObject go)
        {
            var parts = new List<string>();
            InventoryElement cell = go.GetComponent<InventoryElement>();
            if (cell != null)
                return cell.m_used && cell.m_tooltip != null ? "[item] " + L(cell.m_tooltip.m_topic) : null;
            TMP_InputField field = go.GetComponent<TMP_InputField>();
            if (field != null) parts.Add("[input] \"" + field.text + "\"");
            Button b = go.GetComponent<Button>();
            if (b != null) parts.Add(b.IsInteractable() ? "[button]" : "[button, disabled]");
            else if (go.GetComponent<IPointerClickHandler>() != null || go.GetComponent<IPointerDownHandler>() != null) parts.Add("[clickable]");
            TMP_Text text = go.GetComponent<TMP_Text>();
            if (text != null && text.enabled && Plain(text.text).Length > 0) parts.Add("\"" + Plain(text.text) + "\"");
            Scrollbar bar = go.GetComponent<Scrollbar>();
            if (bar != null && bar.size < 1f) parts.Add("[scroll " + bar.value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "]");
            return parts.Count > 0 ? string.Join(" ", parts) : null;
        }

        /// <summary>The first visible object named <paramref name="what"/> or showing that text (exact, then contained).</summary>
        public static GameObject Find(GameObject canvas, string what)
        {
            if (canvas == null || string.IsNullOrWhiteSpace(what)) return null;
            what = what.Trim();
            List<Transform> all = Visible(canvas.transform).ToList();
            Func<Transform, string> shown = t => t.GetComponent<TMP_Text>() is TMP_Text x ? Plain(x.text) : "";
            Transform hit = all.FirstOrDefault(t => string.Equals(t.name, what, StringComparison.OrdinalIgnoreCase))
                            ?? all.FirstOrDefault(t => string.Equals(shown(t), what, StringComparison.OrdinalIgnoreCase))
                            ?? all.FirstOrDefault(t => shown(t).IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0);
            return hit != null ? hit.gameObject : null;
        }

        /// <summary>The screen point at the centre of the object's rect.</summary>
        public static Vector2 Centre(GameObject go)
        {
            if (!(go.transform is RectTransform rt)) return Vector2.zero;
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Vector2((c[0].x + c[2].x) / 2f, (c[0].y + c[2].y) / 2f);
        }

        static IEnumerable<Transform> Visible(Transform t)
        {
            if (!t.gameObject.activeInHierarchy) yield break;
            yield return t;
            for (int i = 0; i < t.childCount; i++)
                foreach (Transform d in Visible(t.GetChild(i))) yield return d;
        }

        public static string Plain(string s) => Regex.Replace(s ?? "", "<[^>]*>", "").Replace("\r", "").Replace("\n", " | ").Trim();

        static string L(string text) => Localization.instance != null ? Localization.instance.Localize(text) : text;
    }
}
