/*
 * Turns one EpicLoot magic-item JSON string into a MagicInfo. The nested Reader walks the text
 * once with a single cursor and builds plain values: dictionaries, lists, doubles, strings, bools
 * and null. ParseMagicItem reads one value, then calls End so any text after it is refused. Field,
 * Text and RarityOf then map the top-level object onto MagicInfo. Each of them throws
 * InvalidDataException when a field has the wrong shape.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Hoard.Pure
{
    /// <summary>
    /// Reads EpicLoot's magic item JSON: what API.GetMagicItemJson returns and what an item
    /// keeps under its "randyknapp.mods.epicloot#EpicLoot.MagicItemComponent" custom data key.
    /// The fields read (names matched ignoring case; any others are skipped):
    ///
    ///     { "Rarity": 2,                       number, or a rarity name (Magic, Rare, Epic,
    ///                                          Legendary, Mythic = 0..4); absent = -1
    ///       "Effects": [ { "EffectType": "ModifyDamage", "EffectValue": 12.5 }, ... ],
    ///       "DisplayName": "Sharp Blade",      absent or null = ""
    ///       "SetID": "SetName" }               absent or null = ""
    ///
    /// Throws InvalidDataException on text that isn't JSON or has the wrong shapes.
    /// </summary>
    public static class RowJson
    {
        /// <summary>
        /// The array index is the rarity number: "Magic" gives 0 and "Mythic" gives 4. RarityOf
        /// compares against these names ignoring case.
        /// </summary>
        private static readonly string[] RarityNames = { "Magic", "Rare", "Epic", "Legendary", "Mythic" };

        public static MagicInfo ParseMagicItem(string json)
        {
            if (string.IsNullOrEmpty(json)) throw new InvalidDataException("no magic item JSON");
            var p = new Reader(json);
            // A top-level array, string or number gives null through the cast, so it fails the
            // object check below. End runs first, so trailing text is reported before a wrong root
            // shape.
            var root = p.Value(0) as Dictionary<string, object>;
            p.End();
            if (root == null) throw new InvalidDataException("magic item JSON isn't an object");
            var info = new MagicInfo
            {
                DisplayName = Text(root, "DisplayName"),
                SetId = Text(root, "SetID"),
                Rarity = RarityOf(Field(root, "Rarity")),
            };
            // A missing key and a JSON null both come back as null here, so either one leaves
            // Effects empty.
            object effects = Field(root, "Effects");
            if (effects != null)
            {
                if (!(effects is List<object> list)) throw new InvalidDataException("Effects isn't a list");
                foreach (object o in list)
                {
                    if (!(o is Dictionary<string, object> e)) throw new InvalidDataException("an effect isn't an object");
                    object v = Field(e, "EffectValue");
                    // A missing or null EffectValue counts as 0, while true or a string throws.
                    // Numbers arrive as double and are narrowed to float.
                    if (v != null && !(v is double)) throw new InvalidDataException("EffectValue isn't a number");
                    info.Effects.Add(new Effect(Text(e, "EffectType"), v == null ? 0f : (float)(double)v));
                }
            }
            return info;
        }

        /// <summary>
        /// The dictionary ignores case, so a key written "setid" still matches "SetID".
        /// </summary>
        private static object Field(Dictionary<string, object> o, string name) => o.TryGetValue(name, out object v) ? v : null;

        private static string Text(Dictionary<string, object> o, string name)
        {
            object v = Field(o, name);
            if (v == null) return "";
            // A number or a list under a text field throws; it is not converted to a string.
            return v as string ?? throw new InvalidDataException(name + " isn't a string");
        }

        private static int RarityOf(object v)
        {
            if (v == null) return -1;
            if (v is double d)
            {
                // 2.0 gives 2, but 2.5 throws, and so does 1e10 because it is above int.MaxValue.
                if (d != Math.Floor(d) || d < int.MinValue || d > int.MaxValue) throw new InvalidDataException("Rarity " + d + " isn't a whole number");
                return (int)d;
            }
            if (v is string s)
            {
                // A quoted number such as "3" or "-1" is taken as it stands. Otherwise "rare"
                // gives 1 by matching the names. A bool, list or unmatched name reaches the throw
                // below.
                if (int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out int n)) return n;
                for (int i = 0; i < RarityNames.Length; i++)
                    if (string.Equals(s, RarityNames[i], StringComparison.OrdinalIgnoreCase)) return i;
            }
            throw new InvalidDataException("Rarity isn't a rarity");
        }

        /// <summary>
        /// A small JSON reader: objects become Dictionary (keys ignoring case, a repeated key
        /// keeps its last value), arrays List, numbers double, plus string, bool and null.
        /// </summary>
        private sealed class Reader
        {
            /// <summary>
            /// Bounds the recursion on deeply nested text. The root is depth 0, so a value 65
            /// levels down throws.
            /// </summary>
            private const int MaxDepth = 64;
            private readonly string _s;
            /// <summary>
            /// The cursor is shared by every method, and each one leaves it just past what it
            /// consumed.
            /// </summary>
            private int _i;

            public Reader(string s) { _s = s; }

            public void End()
            {
                Skip();
                if (_i != _s.Length) throw Bad("text after the value");
            }

            /// <summary>
            /// The first character after whitespace picks the parser. Literals must match whole
            /// words, so "tru" throws.
            /// </summary>
            public object Value(int depth)
            {
                if (depth > MaxDepth) throw Bad("nested too deep");
                Skip();
                if (_i >= _s.Length) throw Bad("the text ends early");
                char c = _s[_i];
                switch (c)
                {
                    case '{': return Object(depth);
                    case '[': return Array(depth);
                    case '"': return String();
                    case 't': Word("true"); return true;
                    case 'f': Word("false"); return false;
                    case 'n': Word("null"); return null;
                    default:
                        if (c == '-' || (c >= '0' && c <= '9')) return Number();
                        throw Bad("unexpected '" + c + "'");
                }
            }

            private Dictionary<string, object> Object(int depth)
            {
                var o = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                _i++;
                Skip();
                // Handles an empty object. A trailing comma, as in {"a":1,}, fails at the key
                // check because '}' isn't '"'.
                if (Peek() == '}') { _i++; return o; }
                while (true)
                {
                    Skip();
                    if (Peek() != '"') throw Bad("expected a key");
                    string key = String();
                    Skip();
                    Expect(':');
                    // Assigning through the indexer, not Add, lets a repeated key such as "a" then
                    // "A" overwrite instead of throwing.
                    o[key] = Value(depth + 1);
                    Skip();
                    if (Peek() == ',') { _i++; continue; }
                    Expect('}');
                    return o;
                }
            }

            private List<object> Array(int depth)
            {
                var a = new List<object>();
                _i++;
                Skip();
                // Handles an empty array. With [1,] Value meets ']' and throws "unexpected".
                if (Peek() == ']') { _i++; return a; }
                while (true)
                {
                    a.Add(Value(depth + 1));
                    Skip();
                    if (Peek() == ',') { _i++; continue; }
                    Expect(']');
                    return a;
                }
            }

            private string String()
            {
                // Callers call this only when Peek shows '"'.
                _i++; // the opening quote
                var sb = new StringBuilder();
                while (true)
                {
                    if (_i >= _s.Length) throw Bad("a string doesn't end");
                    char c = _s[_i++];
                    if (c == '"') return sb.ToString();
                    // Raw characters below space, such as a literal newline, must be escaped in
                    // JSON.
                    if (c < ' ') throw Bad("a control character in a string");
                    if (c != '\\') { sb.Append(c); continue; }
                    if (_i >= _s.Length) throw Bad("a string doesn't end");
                    char e = _s[_i++];
                    switch (e)
                    {
                        case '"': sb.Append('"'); break;
                        case '\\': sb.Append('\\'); break;
                        case '/': sb.Append('/'); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Needs exactly four hex digits: "00e9" gives 0xE9, the char 'é'. A
                            // surrogate pair arrives as two escapes, each appended as one char.
                            if (_i + 4 > _s.Length || !int.TryParse(_s.Substring(_i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int u))
                                throw Bad("a bad \\u escape");
                            sb.Append((char)u);
                            _i += 4;
                            break;
                        default: throw Bad("a bad escape \\" + e);
                    }
                }
            }

            private double Number()
            {
                int start = _i;
                // Consumes every character that can appear in a number and lets double.TryParse
                // judge the whole token. "-12.5e1" gives -125, while "1-2" is consumed and then
                // fails.
                if (Peek() == '-') _i++;
                while (_i < _s.Length && "0123456789+-.eE".IndexOf(_s[_i]) >= 0) _i++;
                string t = _s.Substring(start, _i - start);
                if (!double.TryParse(t, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowExponent,
                        CultureInfo.InvariantCulture, out double d))
                    throw Bad("a bad number " + t);
                return d;
            }

            private void Word(string w)
            {
                // The literal must match character for character at the cursor; text that ends
                // early doesn't match and throws.
                if (string.CompareOrdinal(_s, _i, w, 0, w.Length) != 0) throw Bad("expected " + w);
                _i += w.Length;
            }

            private void Expect(char c)
            {
                if (Peek() != c) throw Bad("expected '" + c + "'");
                _i++;
            }

            /// <summary>
            /// The '\0' returned at the end makes every caller's character check fail cleanly
            /// instead of indexing past the string.
            /// </summary>
            private char Peek() => _i < _s.Length ? _s[_i] : '\0';

            /// <summary>
            /// Skips only the four whitespace characters JSON allows.
            /// </summary>
            private void Skip()
            {
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
            }

            /// <summary>
            /// The message carries the cursor position where the fault was found.
            /// </summary>
            private InvalidDataException Bad(string what) => new InvalidDataException("magic item JSON: " + what + " at " + _i);
        }
    }
}
