/*
 * Reads JSON text into plain objects: an object becomes a Dictionary<string, object> that keeps
 * the document's key order, an array a List<object>, a number always a double, and true, false,
 * strings and null themselves. Text that is not one complete JSON value reads as null, so callers
 * test the result's type instead of catching.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace ValheimMCP
{
    internal static class MiniJson
    {
        public static object Parse(string text)
        {
            // Null or empty text reads as null, the same as broken JSON.
            if (string.IsNullOrEmpty(text)) return null;
            var r = new Reader(text);
            try
            {
                object v = r.Value();
                r.SkipSpace();
                // Text that follows the value makes the result null, so "{}x" reads as null.
                return r.AtEnd ? v : null;
            }
            catch (System.FormatException) { return null; }
        }

        private sealed class Reader
        {
            private readonly string _s;
            /// <summary>
            /// _i is the index of the next unread character, and every read method advances it.
            /// </summary>
            private int _i;

            public Reader(string s) { _s = s; }

            public bool AtEnd => _i >= _s.Length;

            /// <summary>
            /// Only space, tab, newline and carriage return count as whitespace.
            /// </summary>
            public void SkipSpace()
            {
                while (_i < _s.Length && (_s[_i] == ' ' || _s[_i] == '\t' || _s[_i] == '\n' || _s[_i] == '\r')) _i++;
            }

            private char Next()
            {
                if (_i >= _s.Length) throw new System.FormatException("unexpected end");
                return _s[_i++];
            }

            private void Expect(string word)
            {
                // Near the end of the text, fewer characters are compared and the result is not
                // equal, so a truncated "tru" throws.
                if (string.CompareOrdinal(_s, _i, word, 0, word.Length) != 0) throw new System.FormatException("expected " + word);
                _i += word.Length;
            }

            public object Value()
            {
                SkipSpace();
                if (AtEnd) throw new System.FormatException("unexpected end");
                char c = _s[_i];
                switch (c)
                {
                    case '{': return Object();
                    case '[': return List();
                    case '"': return String();
                    case 't': Expect("true"); return true;
                    case 'f': Expect("false"); return false;
                    case 'n': Expect("null"); return null;
                    // Any other character goes to Number. When no number characters follow, the
                    // scan is empty and TryParse fails, which throws.
                    default: return Number();
                }
            }

            private Dictionary<string, object> Object()
            {
                // Dictionary enumerates in insertion order while nothing is removed, which keeps
                // the document's key order.
                var d = new Dictionary<string, object>(System.StringComparer.Ordinal);
                // Steps past the '{', which Value has already seen.
                _i++;
                SkipSpace();
                if (!AtEnd && _s[_i] == '}') { _i++; return d; }
                while (true)
                {
                    SkipSpace();
                    if (AtEnd || _s[_i] != '"') throw new System.FormatException("expected a key");
                    string key = String();
                    SkipSpace();
                    if (Next() != ':') throw new System.FormatException("expected ':'");
                    // A repeated key replaces the earlier value but keeps the first key's position
                    // in the order.
                    d[key] = Value();
                    SkipSpace();
                    // Next throws at the end of the text, so an object that is never closed fails.
                    char c = Next();
                    if (c == '}') return d;
                    if (c != ',') throw new System.FormatException("expected ',' or '}'");
                }
            }

            private List<object> List()
            {
                var l = new List<object>();
                _i++;
                SkipSpace();
                // A trailing comma fails: in "[1,]", Value sees ']', which goes to Number and
                // throws.
                if (!AtEnd && _s[_i] == ']') { _i++; return l; }
                while (true)
                {
                    l.Add(Value());
                    SkipSpace();
                    char c = Next();
                    if (c == ']') return l;
                    if (c != ',') throw new System.FormatException("expected ',' or ']'");
                }
            }

            private string String()
            {
                _i++;
                var sb = new StringBuilder();
                while (true)
                {
                    char c = Next();
                    if (c == '"') return sb.ToString();
                    // Raw control characters are taken as they are, not rejected.
                    if (c != '\\') { sb.Append(c); continue; }
                    char e = Next();
                    switch (e)
                    {
                        case '"': case '\\': case '/': sb.Append(e); break;
                        case 'b': sb.Append('\b'); break;
                        case 'f': sb.Append('\f'); break;
                        case 'n': sb.Append('\n'); break;
                        case 'r': sb.Append('\r'); break;
                        case 't': sb.Append('\t'); break;
                        case 'u':
                            // Exactly four hex digits are needed, so "00e9" gives 233. A surrogate
                            // pair arrives as two escapes, each appended as its own char, which
                            // rebuilds the pair.
                            if (_i + 4 > _s.Length
                                || !int.TryParse(_s.Substring(_i, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int code))
                                throw new System.FormatException("bad \\u escape");
                            sb.Append((char)code);
                            _i += 4;
                            break;
                        default: throw new System.FormatException("bad escape");
                    }
                }
            }

            private double Number()
            {
                int start = _i;
                while (_i < _s.Length && "+-0123456789.eE".IndexOf(_s[_i]) >= 0) _i++;
                // The scan takes any run of these characters and TryParse then checks it, so
                // "1.5e3" gives 1500 while "1-2" fails.
                if (!double.TryParse(_s.Substring(start, _i - start), NumberStyles.Float, CultureInfo.InvariantCulture, out double v))
                    throw new System.FormatException("bad number");
                return v;
            }
        }
    }
}
