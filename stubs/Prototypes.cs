// Stand-in for Microsoft's JScript.NET runtime (Microsoft.JScript.dll): the global object, the constructors and
// the String, RegExp and Function methods that ncontext calls. Regular expressions are .NET's in ECMAScript mode;
// the Function constructor compiles its JavaScript text with Jint.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Jint.Native;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript
{
    public static class GlobalObject
    {
        public static ActiveXObjectConstructor ActiveXObject { get; } = new();
        public static EnumeratorConstructor Enumerator { get; } = new();
        public static FunctionConstructor Function { get; } = new();
        public static RegExpConstructor RegExp { get; } = new();

        public static bool isNaN(object num) => double.IsNaN(Convert.ToNumber(num));

        public static double parseInt(object @string, object radix)
        {
            string text = Convert.ToString(@string, true).TrimStart();
            int sign = text.StartsWith('-') ? -1 : 1;
            if (text.StartsWith('-') || text.StartsWith('+')) text = text.Substring(1);
            int r = Convert.ToInt32(radix);
            if (r != 0 && (r < 2 || r > 36)) return double.NaN;
            if ((r == 0 || r == 16) && text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                text = text.Substring(2);
                r = 16;
            }
            r = r == 0 ? 10 : r;
            double result = 0;
            int count = 0;
            foreach (char c in text.ToLowerInvariant())
            {
                int digit = c is >= '0' and <= '9' ? c - '0' : c is >= 'a' and <= 'z' ? c - 'a' + 10 : 99;
                if (digit >= r) break;
                result = result * r + digit;
                count++;
            }
            return count == 0 ? double.NaN : sign * result;
        }
    }

    public static class Globals
    {
        public static ArrayObject ConstructArrayLiteral(object[] args) => new ArrayObject(args);
    }

    public sealed class ObjectConstructor
    {
        internal static readonly ObjectConstructor Original = new();

        public JSObject ConstructObject() => new JSObject();
    }

    public sealed class RegExpConstructor
    {
        internal RegExpConstructor() { }

        public object Construct(string pattern, bool ignoreCase, bool global, bool multiline) =>
            new RegExpObject(pattern, (global ? "g" : "") + (ignoreCase ? "i" : "") + (multiline ? "m" : ""));

        public RegExpObject CreateInstance(params object[] args) =>
            new RegExpObject(JSObject.Arg(args, 0) is RegExpObject r ? r.source : Convert.ToString(JSObject.Arg(args, 0), true),
                JSObject.Arg(args, 1) == null ? "" : Convert.ToString(args[1], true));
    }

    public sealed class EnumeratorConstructor
    {
        internal EnumeratorConstructor() { }

        public EnumeratorObject CreateInstance(params object[] args) =>
            new EnumeratorObject(JSObject.Arg(args, 0) is IEnumerable collection ? collection.Cast<object>() : []);
    }

    public sealed class ActiveXObjectConstructor
    {
        internal ActiveXObjectConstructor() { }

        /// <summary>
        /// Only Scripting.FileSystemObject can be created in this stub; any other name throws,
        /// where the runtime would ask COM for that object.
        /// </summary>
        public object CreateInstance(params object[] args) =>
            string.Equals(Convert.ToString(JSObject.Arg(args, 0), true), "Scripting.FileSystemObject", StringComparison.OrdinalIgnoreCase)
                ? new Scripting.FileSystemObject()
                : throw new JScriptException("Automation server can't create object");
    }

    // new Function(p1, ..., body): the text is compiled by Jint; the function answers with Jint's result.
    public sealed class FunctionConstructor : ScriptFunction
    {
        internal FunctionConstructor() => length = 1;

        internal override object Call(object thisob, object[] args)
        {
            // Each call starts a new Jint engine, so the body of the new function sees Jint's own
            // globals and not the JScript global scope, unlike JavaScript, where such a function
            // runs in the global scope.
            Jint.Engine js = new Jint.Engine();
            var constructor = js.Intrinsics.Function;
            JsValue function = constructor.Construct(args.Select(a => (JsValue)Convert.ToString(a, true)).ToArray(), constructor);
            return new NativeFunction((t, a) => js.Invoke(function, a.Select(v => v == null ? JsValue.Undefined : JsValue.FromObject(js, v)).ToArray()).ToObject(),
                Convert.ToInt32(function.Get("length").ToObject()));
        }
    }

    public static class FunctionPrototype
    {
        public static object apply(object thisob, object thisArg, object argArray) =>
            thisob is ScriptFunction function
                ? function.Call(thisArg, argArray == null ? [] : ((ArrayObject)argArray).items.ToArray())
                : throw new JScriptException("TypeError: Function expected");
    }

    public static class RegExpPrototype
    {
        public static RegExpObject compile(object thisob, object source, object flags)
        {
            RegExpObject regexp = (RegExpObject)thisob;
            regexp.Compile(source is RegExpObject r ? r.source : Convert.ToString(source, true), flags == null ? "" : Convert.ToString(flags, true));
            return regexp;
        }

        // With the g flag the search starts at lastIndex and moves it past the match, back to 0 when nothing more matches.
        public static object exec(object thisob, object input)
        {
            RegExpObject regexp = (RegExpObject)thisob;
            string text = Convert.ToString(input, true);
            double start = regexp.global ? Math.Truncate(Convert.ToNumber(regexp.lastIndex)) : 0;
            Match match = start >= 0 && start <= text.Length ? regexp.regex.Match(text, (int)start) : Match.Empty;
            if (!match.Success)
            {
                regexp.lastIndex = 0.0;
                return null;
            }
            if (regexp.global) regexp.lastIndex = (double)(match.Index + match.Length);
            ArrayObject result = new ArrayObject(Groups(match));
            result.SetMember("index", (double)match.Index);
            result.SetMember("input", text);
            return result;
        }

        public static bool test(object thisob, object input) => exec(thisob, input) != null;

        internal static IEnumerable<object> Groups(Match match) => match.Groups.Cast<Group>().Select(g => g.Success ? g.Value : null);
    }

    public static class StringPrototype
    {
        /// <summary>
        /// Only replace, match, toLowerCase, split and substr exist here; any other String method,
        /// such as indexOf or charAt, reads as undefined, unlike the runtime, which has them all.
        /// </summary>
        private static readonly Dictionary<string, ScriptFunction> Methods = new()
        {
            ["replace"] = new NativeFunction((t, a) => replace(t, JSObject.Arg(a, 0), JSObject.Arg(a, 1)), 2),
            ["match"] = new NativeFunction((t, a) => match(t, null, JSObject.Arg(a, 0)), 1),
            ["toLowerCase"] = new NativeFunction((t, a) => Convert.ToString(t, true).ToLowerInvariant()),
            ["split"] = new NativeFunction((t, a) =>
            {
                string text = Convert.ToString(t, true);
                // The second argument, which JavaScript reads as a limit on the number of pieces,
                // is ignored in this stub.
                object separator = JSObject.Arg(a, 0);
                return new ArrayObject(separator switch
                {
                    null => [text],
                    RegExpObject r => r.regex.Split(text),
                    _ when Convert.ToString(separator, true) is var s && s.Length > 0 => text.Split(s),
                    _ => text.Select(c => c.ToString()),
                });
            }, 2),
            ["substr"] = new NativeFunction((t, a) =>
            {
                string text = Convert.ToString(t, true);
                int start = JSObject.Position(JSObject.Arg(a, 0), text.Length, 0);
                return text.Substring(start, JSObject.Count(JSObject.Arg(a, 1), text.Length - start));
            }, 2),
        };

        internal static object GetMember(string text, string name)
        {
            if (name == "length") return (double)text.Length;
            if (ArrayObject.IsIndex(name, out int i)) return i < text.Length ? text[i].ToString() : null;
            return Methods.GetValueOrDefault(name);
        }

        public static object match(object thisob, VsaEngine engine, object regExp)
        {
            RegExpObject regexp = regExp as RegExpObject ?? new RegExpObject(Convert.ToString(regExp, true), "");
            if (!regexp.global) return RegExpPrototype.exec(regexp, thisob);
            MatchCollection matches = regexp.regex.Matches(Convert.ToString(thisob, true));
            regexp.lastIndex = 0.0;
            return matches.Count == 0 ? null : new ArrayObject(matches.Select(m => m.Value));
        }

        // The replacement is a text with $&, $1 ... or a function called with the match, its groups, the offset and the whole text.
        public static string replace(object thisob, object regExp, object replaceValue)
        {
            string text = Convert.ToString(thisob, true);
            RegExpObject regexp = regExp as RegExpObject;
            Regex pattern = regexp?.regex ?? new Regex(Regex.Escape(Convert.ToString(regExp, true)));
            IEnumerable<Match> matches = regexp != null && regexp.global ? pattern.Matches(text) : [pattern.Match(text)];
            if (regexp != null) regexp.lastIndex = 0.0;
            StringBuilder result = new StringBuilder();
            int last = 0;
            foreach (Match m in matches.Where(m => m.Success))
            {
                result.Append(text, last, m.Index - last);
                if (replaceValue is ScriptFunction function)
                {
                    object[] args = RegExpPrototype.Groups(m).Append((double)m.Index).Append(text).ToArray();
                    result.Append(Convert.ToString(function.Call(null, args), true));
                }
                else
                {
                    result.Append(Regex.Replace(Convert.ToString(replaceValue, true), @"\$([$&`']|\d\d?)", x => Substitute(x.Groups[1].Value, m, text) ?? x.Value));
                }
                last = m.Index + m.Length;
            }
            return result.Append(text, last, text.Length - last).ToString();
        }

        private static string Substitute(string key, Match m, string text)
        {
            switch (key)
            {
                case "$": return "$";
                case "&": return m.Value;
                case "`": return text.Substring(0, m.Index);
                case "'": return text.Substring(m.Index + m.Length);
            }
            int groups = m.Groups.Count;
            if (key.Length == 2 && int.Parse(key) is var n && n >= 1 && n < groups) return m.Groups[n].Value;
            return key[0] - '0' is var first && first >= 1 && first < groups ? m.Groups[first].Value + key.Substring(1) : null;
        }
    }
}
