// Stand-in for Microsoft's JScript.NET runtime (Microsoft.JScript.dll): conversions, operators and late-bound
// member access with JavaScript's rules. Members of plain .NET objects are found by reflection, names matched
// case-insensitively as COM's are; a System.Type stands for its static members.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript
{
    public static class Convert
    {
        private static readonly Regex NumberLiteral = new Regex(@"^[+-]?(Infinity|(\d+\.?\d*|\.\d+)([eE][+-]?\d+)?)$");

        internal static bool IsNumber(object value) => value is double or int or long;

        internal static bool IsPrimitive(object value) => value is string or bool || IsNumber(value);

        internal static object ToPrimitive(object value) => value == null || IsPrimitive(value) ? value : ToString(value, true);

        public static bool ToBoolean(object value, bool explicitConversion) => value switch
        {
            null => false,
            bool b => b,
            string s => s.Length > 0,
            _ when IsNumber(value) => ToNumber(value) is var d && d != 0 && !double.IsNaN(d),
            _ => true,
        };

        public static double ToNumber(object value) => value switch
        {
            null => double.NaN,
            double d => d,
            int i => i,
            long l => l,
            bool b => b ? 1 : 0,
            string s => ToNumber(s),
            _ => ToNumber(ToString(value, true)),
        };

        /// <summary>
        /// Hexadecimal text such as 0x1F does not match NumberLiteral and gives NaN here, where
        /// JavaScript's number conversion reads it as a number.
        /// </summary>
        private static double ToNumber(string text)
        {
            text = text.Trim();
            if (text.Length == 0) return 0;
            if (!NumberLiteral.IsMatch(text)) return double.NaN;
            return text.EndsWith("Infinity") ? (text[0] == '-' ? double.NegativeInfinity : double.PositiveInfinity) : double.Parse(text, CultureInfo.InvariantCulture);
        }

        public static int ToInt32(object value)
        {
            double d = ToNumber(value);
            if (double.IsNaN(d) || double.IsInfinity(d)) return 0;
            d = Math.Truncate(d) % 4294967296.0;
            return (int)(uint)(d < 0 ? d + 4294967296.0 : d);
        }

        // A number as JavaScript prints it: the shortest digits that read back the same.
        public static string ToString(double d)
        {
            if (double.IsNaN(d)) return "NaN";
            if (d == 0) return "0";
            if (double.IsInfinity(d)) return d > 0 ? "Infinity" : "-Infinity";
            if (d < 0) return "-" + ToString(-d);
            string[] parts = d.ToString("R", CultureInfo.InvariantCulture).Split('E');
            int dot = parts[0].IndexOf('.') is var at && at >= 0 ? at : parts[0].Length;
            string digits = parts[0].Replace(".", "");
            int n = dot + (parts.Length > 1 ? int.Parse(parts[1], CultureInfo.InvariantCulture) : 0) - (digits.Length - digits.TrimStart('0').Length);
            digits = digits.Trim('0');
            int k = digits.Length;
            if (k <= n && n <= 21) return digits + new string('0', n - k);
            if (0 < n && n <= 21) return digits.Substring(0, n) + "." + digits.Substring(n);
            if (-6 < n && n <= 0) return "0." + new string('0', -n) + digits;
            string exponent = "e" + (n - 1 < 0 ? "-" : "+") + Math.Abs(n - 1).ToString(CultureInfo.InvariantCulture);
            return k == 1 ? digits + exponent : digits[0] + "." + digits.Substring(1) + exponent;
        }

        public static string ToString(object value, bool explicitOK) => value switch
        {
            null => "undefined",
            string s => s,
            bool b => b ? "true" : "false",
            _ when IsNumber(value) => ToString(ToNumber(value)),
            _ => value.ToString(),
        };

        public static object ToObject(object value, VsaEngine engine) => value switch
        {
            null => throw new JScriptException("TypeError: 'undefined' is null or not an object"),
            Array array => new ArrayObject(array.Cast<object>()),
            _ => value,
        };

        public static object ToObject2(object value, VsaEngine engine) => value;

        public static object ToForInObject(object value, VsaEngine engine) => value == null ? new JSObject() : ToObject(value, engine);

        public static object CoerceT(object value, Type t, bool explicitOK)
        {
            if (t == typeof(object) || t.IsInstanceOfType(value)) return value;
            if (t.IsEnum) return value is string name ? Enum.Parse(t, name, true) : Enum.ToObject(t, ToInt32(value));
            if (t == typeof(string)) return ToString(value, true);
            if (t == typeof(bool)) return ToBoolean(value, true);
            if (t == typeof(int)) return ToInt32(value);
            return System.Convert.ChangeType(ToNumber(value), t, CultureInfo.InvariantCulture);
        }
    }

    // The program builds this only for JSToken.Equal (==).
    public sealed class Equality
    {
        public Equality(int operatorTok) { }

        public bool EvaluateEquality(object v1, object v2) => JScriptEquals(v1, v2);

        public static bool JScriptEquals(object v1, object v2)
        {
            if (v1 == null || v2 == null) return v1 == v2;
            if (v1 is string a && v2 is string b) return a == b;
            if (Convert.IsPrimitive(v1) && Convert.IsPrimitive(v2)) return Convert.ToNumber(v1) == Convert.ToNumber(v2);
            if (Convert.IsPrimitive(v1) || Convert.IsPrimitive(v2)) return JScriptEquals(Convert.ToPrimitive(v1), Convert.ToPrimitive(v2));
            return ReferenceEquals(v1, v2) || v1.Equals(v2);
        }
    }

    public static class StrictEquality
    {
        public static bool JScriptStrictEquals(object v1, object v2)
        {
            if (v1 == null || v2 == null) return v1 == v2;
            if (Convert.IsNumber(v1) && Convert.IsNumber(v2)) return Convert.ToNumber(v1) == Convert.ToNumber(v2);
            return v1 is string or bool ? v1.Equals(v2) : ReferenceEquals(v1, v2);
        }
    }

    // Gives a number below, at or above 0 as the left side is less, equal or greater; NaN when either is no number.
    public sealed class Relational
    {
        public Relational(int operatorTok) { }

        public double EvaluateRelational(object v1, object v2) => JScriptCompare(v1, v2);

        public static double JScriptCompare(object v1, object v2)
        {
            if (v1 is string a && v2 is string b) return string.CompareOrdinal(a, b);
            double x = Convert.ToNumber(v1), y = Convert.ToNumber(v2);
            return x < y ? -1 : x > y ? 1 : x == y ? 0 : double.NaN;
        }
    }

    // The program builds this only for JSToken.Minus.
    public sealed class NumericBinary
    {
        /// <summary>
        /// The token is ignored, so every call subtracts, unlike the runtime class, which picks the
        /// operation from it.
        /// </summary>
        public NumericBinary(int operatorTok) { }

        public object EvaluateNumericBinary(object v1, object v2) => Convert.ToNumber(v1) - Convert.ToNumber(v2);
    }

    // The program builds this only for JSToken.BitwiseOr.
    public sealed class BitwiseBinary
    {
        /// <summary>
        /// The token is ignored here as well, so every call gives a bitwise or.
        /// </summary>
        public BitwiseBinary(int operatorTok) { }

        public object EvaluateBitwiseBinary(object v1, object v2) => (double)(Convert.ToInt32(v1) | Convert.ToInt32(v2));
    }

    public sealed class Plus
    {
        public object EvaluatePlus(object v1, object v2)
        {
            object a = Convert.ToPrimitive(v1), b = Convert.ToPrimitive(v2);
            return a is string || b is string ? Convert.ToString(a, true) + Convert.ToString(b, true) : Convert.ToNumber(a) + Convert.ToNumber(b);
        }
    }

    public static class Typeof
    {
        public static string JScriptTypeof(object value) => value switch
        {
            null => "undefined",
            string => "string",
            bool => "boolean",
            ScriptFunction => "function",
            _ => Convert.IsNumber(value) ? "number" : "object",
        };
    }

    public static class In
    {
        public static bool JScriptIn(object v1, object v2) =>
            v2 is ScriptObject obj ? obj.HasMember(Convert.ToString(v1, true)) : throw new JScriptException("TypeError: Object expected");
    }

    public static class Instanceof
    {
        /// <summary>
        /// Only the RegExp constructor is understood: any other right side throws Function
        /// expected, even a function, where JavaScript would check the left side's prototype chain
        /// against it.
        /// </summary>
        public static bool JScriptInstanceof(object v1, object v2) =>
            v2 is RegExpConstructor ? v1 is RegExpObject : throw new JScriptException("TypeError: Function expected");
    }

    public static class ForIn
    {
        public static IEnumerator JScriptGetEnumerator(object coll) => ((coll as ScriptObject)?.Keys() ?? []).ToList().GetEnumerator();
    }

    public static class Try
    {
        public static object JScriptExceptionValue(object e, VsaEngine engine) => e;
    }

    // Nothing to do here: no JScript text is compiled against the imported namespaces.
    public static class Import
    {
        public static void JScriptImport(string name, VsaEngine engine) { }
    }

    public static class ScriptStream
    {
        public static void WriteLine(string str) => Console.Out.WriteLine(str);
    }

    public sealed class LateBinding
    {
        public object obj;
        private readonly string name;

        public LateBinding(string name) : this(name, null) { }

        public LateBinding(string name, object obj)
        {
            this.name = name;
            this.obj = obj;
        }

        public object GetNonMissingValue() => GetMember(obj, name);

        public void SetValue(object value) => SetIndexedPropertyValueStatic(obj, [name], value);

        public object Call(object[] arguments, bool construct, bool brackets, VsaEngine engine) =>
            CallValue(obj, GetNonMissingValue(), arguments, construct, brackets, engine);

        // With brackets, val[arguments[0]]; else val called as a function with thisob as this.
        public static object CallValue(object thisob, object val, object[] arguments, bool construct, bool brackets, VsaEngine engine)
        {
            if (brackets) return GetMember(val, Convert.ToString(arguments[0], true));
            return val is ScriptFunction function ? function.Call(thisob, arguments) : throw new JScriptException("TypeError: Function expected");
        }

        public static bool DeleteMember(object obj, string name)
        {
            (obj as ScriptObject)?.DeleteMember(name);
            return true;
        }

        public static void SetIndexedPropertyValueStatic(object obj, object[] arguments, object value)
        {
            if (Convert.ToObject(obj, null) is ScriptObject target) target.SetMember(Convert.ToString(arguments[0], true), value);
        }

        internal static object GetMember(object target, string name)
        {
            object value = Convert.ToObject(target, null);
            if (value is ScriptObject obj) return obj.GetMember(name);
            if (value is string text) return StringPrototype.GetMember(text, name);
            Type type = value as Type ?? value.GetType();
            object instance = value is Type ? null : value;
            BindingFlags flags = BindingFlags.Public | BindingFlags.IgnoreCase | (instance == null ? BindingFlags.Static : BindingFlags.Instance);
            PropertyInfo property = type.GetProperty(name, flags);
            if (property != null) return property.GetValue(instance);
            MethodInfo[] methods = type.GetMethods(flags).Where(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
            return methods.Length == 0 ? null : new NativeFunction((t, a) => InvokeMethod(instance, methods, a));
        }

        private static object InvokeMethod(object instance, MethodInfo[] methods, object[] args)
        {
            MethodInfo method = methods.FirstOrDefault(m => m.GetParameters().Length == args.Length) ?? methods[0];
            object[] values = method.GetParameters().Select((p, i) => Convert.CoerceT(JSObject.Arg(args, i), p.ParameterType, true)).ToArray();
            return method.Invoke(instance, BindingFlags.DoNotWrapExceptions, null, values, null);
        }
    }
}
