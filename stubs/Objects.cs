// Stand-in for Microsoft's JScript.NET runtime (Microsoft.JScript.dll): the objects, functions and scopes
// that ncontext's compiled JScript uses. JavaScript's undefined is C# null; numbers are doubles.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Microsoft.JScript.Vsa;

namespace Microsoft.JScript
{
    public sealed class Empty
    {
        public static readonly Empty Value = null;
        private Empty() { }
    }

    public sealed class Missing
    {
        public static readonly Missing Value = null;
        private Missing() { }
    }

    internal sealed class JScriptException(string message) : Exception(message);

    [Flags]
    public enum JSFunctionAttributeEnum
    {
        None = 0,
        HasThisObject = 2,
        IsNested = 4,
        HasStackFrame = 8,
        HasEngine = 32,
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class JSFunctionAttribute(JSFunctionAttributeEnum value) : Attribute
    {
        internal readonly JSFunctionAttributeEnum attributes = value;
    }

    public enum JSToken
    {
        Minus,
        BitwiseOr,
        Equal = 53,
        GreaterThan = 57,
        LessThan = 58,
        LessThanEqual = 59,
        GreaterThanEqual = 60,
    }

    public sealed class JSLocalField
    {
        public JSLocalField(string name, RuntimeTypeHandle handle, int slotNumber) { }
    }

    public interface IActivationObject
    {
        object GetDefaultThisObject();
        GlobalScope GetGlobalScope();
    }

    public abstract class ScriptObject
    {
        public VsaEngine engine;
        internal ScriptObject parent;

        public ScriptObject GetParent() => parent;

        internal virtual object GetMember(string name) => null;
        internal virtual void SetMember(string name, object value) { }
        internal virtual bool HasMember(string name) => false;
        internal virtual bool DeleteMember(string name) => false;
        internal virtual IEnumerable<string> Keys() => [];

        public object this[double index]
        {
            get => GetMember(Convert.ToString(index));
            set => SetMember(Convert.ToString(index), value);
        }

        public object this[int index] => GetMember(Convert.ToString(index));

        public object this[string name]
        {
            get => GetMember(name);
            set => SetMember(name, value);
        }
    }

    public class GlobalScope : ScriptObject, IActivationObject
    {
        public GlobalScope(GlobalScope parent, VsaEngine engine)
        {
            this.parent = parent;
            this.engine = engine;
        }

        public object GetDefaultThisObject() => this;
        public GlobalScope GetGlobalScope() => this;
    }

    public sealed class StackFrame : ScriptObject, IActivationObject
    {
        public object[] localVars;

        internal StackFrame(ScriptObject parent, int size, VsaEngine engine)
        {
            this.parent = parent;
            this.engine = engine;
            localVars = new object[size];
        }

        public object GetDefaultThisObject() => ((IActivationObject)parent).GetDefaultThisObject();
        public GlobalScope GetGlobalScope() => ((IActivationObject)parent).GetGlobalScope();
    }

    // An object with named properties, kept in the order they were first set.
    public class JSObject : ScriptObject
    {
        private readonly OrderedDictionary<string, object> properties = new();

        public void SetMemberValue2(string name, object value) => SetMember(name, value);

        internal override object GetMember(string name) => properties.GetValueOrDefault(name);
        internal override void SetMember(string name, object value) => properties[name] = value;
        internal override bool HasMember(string name) => properties.ContainsKey(name);
        internal override bool DeleteMember(string name) => properties.Remove(name);
        internal override IEnumerable<string> Keys() => properties.Keys;

        public override string ToString() => "[object Object]";

        internal static object Arg(IList<object> args, int i) => i < args.Count ? args[i] : null;

        internal static double Integer(object value) => Convert.ToNumber(value) is var d && double.IsNaN(d) ? 0 : Math.Truncate(d);

        // A relative position as slice, splice and substr read it: negative counts from the end.
        internal static int Position(object value, int length, int otherwise)
        {
            if (value == null) return otherwise;
            double d = Integer(value);
            return (int)(d < 0 ? Math.Max(length + d, 0) : Math.Min(d, length));
        }

        // A count as splice and substr read it: all that is available when it is missing.
        internal static int Count(object value, int available) => value == null ? available : (int)Math.Clamp(Integer(value), 0, available);
    }

    public class ArrayObject : JSObject
    {
        internal readonly List<object> items;

        internal ArrayObject(IEnumerable<object> items) => this.items = items.ToList();

        public object length => (double)items.Count;

        /// <summary>
        /// This stub has only push, join, slice and splice, so any other Array method, such as sort
        /// or concat, reads as undefined (null) unless it was set as a property; the runtime has
        /// them all.
        /// </summary>
        private static readonly Dictionary<string, ScriptFunction> Methods = new()
        {
            ["push"] = new NativeFunction((t, a) => { ((ArrayObject)t).items.AddRange(a); return ((ArrayObject)t).length; }, 1),
            ["join"] = new NativeFunction((t, a) => ((ArrayObject)t).Join(Arg(a, 0)), 1),
            ["slice"] = new NativeFunction((t, a) =>
            {
                List<object> list = ((ArrayObject)t).items;
                int start = Position(Arg(a, 0), list.Count, 0), end = Position(Arg(a, 1), list.Count, list.Count);
                return new ArrayObject(list.Skip(start).Take(end - start));
            }, 2),
            ["splice"] = new NativeFunction((t, a) =>
            {
                List<object> list = ((ArrayObject)t).items;
                int start = Position(Arg(a, 0), list.Count, 0);
                int count = Count(Arg(a, 1), list.Count - start);
                ArrayObject removed = new ArrayObject(list.GetRange(start, count));
                list.RemoveRange(start, count);
                list.InsertRange(start, a.Skip(2));
                return removed;
            }, 2),
        };

        internal static bool IsIndex(string name, out int index) =>
            int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out index) && (name == "0" || name[0] != '0');

        internal override object GetMember(string name)
        {
            if (name == "length") return length;
            if (IsIndex(name, out int i)) return i < items.Count ? items[i] : null;
            return Methods.GetValueOrDefault(name) ?? base.GetMember(name);
        }

        internal override void SetMember(string name, object value)
        {
            // Assigning length here only stores a plain property, and GetMember still answers with
            // the item count, so a.length = 0 leaves the items as they are, unlike JavaScript,
            // where it truncates the array.
            if (!IsIndex(name, out int i))
            {
                base.SetMember(name, value);
                return;
            }
            while (items.Count <= i) items.Add(null);
            items[i] = value;
        }

        internal string Join(object separator) =>
            string.Join(separator == null ? "," : Convert.ToString(separator, true), items.Select(v => v == null ? "" : Convert.ToString(v, true)));

        public override string ToString() => Join(null);
    }

    public class RegExpObject : JSObject
    {
        internal Regex regex;
        internal string source, flags;
        internal bool global;

        public object lastIndex { get; set; } = 0.0;

        internal RegExpObject(string source, string flags) => Compile(source, flags);

        internal void Compile(string source, string flags)
        {
            if (flags.Any(f => "gim".IndexOf(f) < 0)) throw new JScriptException("SyntaxError: invalid regular expression flags " + flags);
            RegexOptions options = RegexOptions.ECMAScript;
            if (flags.Contains('i')) options |= RegexOptions.IgnoreCase;
            if (flags.Contains('m')) options |= RegexOptions.Multiline;
            regex = new Regex(source, options);
            this.source = source;
            this.flags = flags;
            global = flags.Contains('g');
            lastIndex = 0.0;
        }

        private static readonly Dictionary<string, ScriptFunction> Methods = new()
        {
            ["test"] = new NativeFunction((t, a) => RegExpPrototype.test(t, Arg(a, 0)), 1),
            ["exec"] = new NativeFunction((t, a) => RegExpPrototype.exec(t, Arg(a, 0)), 1),
            ["compile"] = new NativeFunction((t, a) => RegExpPrototype.compile(t, Arg(a, 0), Arg(a, 1)), 2),
        };

        /// <summary>
        /// Only lastIndex and the three methods are answered here; source, global, ignoreCase and
        /// multiline read as undefined, unlike JavaScript, where every regular expression has them
        /// as properties.
        /// </summary>
        internal override object GetMember(string name) =>
            name == "lastIndex" ? lastIndex : Methods.GetValueOrDefault(name) ?? base.GetMember(name);

        internal override void SetMember(string name, object value)
        {
            if (name == "lastIndex") lastIndex = value;
            else base.SetMember(name, value);
        }

        public override string ToString() => "/" + source + "/" + flags;
    }

    // The Enumerator of JScript: walks a collection with atEnd(), moveNext() and item().
    public sealed class EnumeratorObject : JSObject
    {
        private readonly List<object> items;
        private int position;

        internal EnumeratorObject(IEnumerable<object> items) => this.items = items.ToList();

        /// <summary>
        /// moveFirst is not defined in this stub, so it reads as undefined, unlike JScript's
        /// Enumerator, which has it.
        /// </summary>
        private static readonly Dictionary<string, ScriptFunction> Methods = new()
        {
            ["atEnd"] = new NativeFunction((t, a) => ((EnumeratorObject)t).position >= ((EnumeratorObject)t).items.Count),
            ["moveNext"] = new NativeFunction((t, a) => { ((EnumeratorObject)t).position++; return null; }),
            ["item"] = new NativeFunction((t, a) => Arg(((EnumeratorObject)t).items, ((EnumeratorObject)t).position)),
        };

        internal override object GetMember(string name) => Methods.GetValueOrDefault(name) ?? base.GetMember(name);
    }

    public abstract class ScriptFunction : JSObject
    {
        internal int length;

        internal abstract object Call(object thisob, object[] args);

        internal override object GetMember(string name) => name == "length" ? (double)length : base.GetMember(name);
    }

    // A function of the runtime itself, or a method of a .NET object.
    internal sealed class NativeFunction : ScriptFunction
    {
        private readonly Func<object, object[], object> body;

        internal NativeFunction(Func<object, object[], object> body, int length = 0)
        {
            this.body = body;
            this.length = length;
        }

        internal override object Call(object thisob, object[] args) => body(thisob, args);

        public override string ToString() => "function () { [native code] }";
    }

    // A JScript function compiled into the static method method_name of a type.
    public class FunctionObject : ScriptFunction
    {
        private readonly MethodInfo method;
        private readonly JSFunctionAttributeEnum attributes;
        private readonly int frameSize, parameterCount;
        private readonly string text;

        internal FunctionObject(RuntimeTypeHandle handle, string methodName, string[] formalParameters, JSLocalField[] fields, string text, VsaEngine engine)
        {
            method = Type.GetTypeFromHandle(handle).GetMethod(methodName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                ?? throw new MissingMethodException(Type.GetTypeFromHandle(handle).Name, methodName);
            attributes = method.GetCustomAttribute<JSFunctionAttribute>()?.attributes ?? JSFunctionAttributeEnum.None;
            length = formalParameters.Length;
            frameSize = fields.Length;
            parameterCount = method.GetParameters().Length;
            this.text = text;
            this.engine = engine;
            parent = engine.ScriptObjectStackTop();
        }

        internal override object Call(object thisob, object[] args) => Invoke(parent, thisob, args);

        // Runs the method in a new frame whose parent is the scope the function was made in.
        internal object Invoke(ScriptObject scope, object thisob, object[] args)
        {
            List<object> values = new List<object>();
            if (attributes.HasFlag(JSFunctionAttributeEnum.HasThisObject)) values.Add(thisob);
            if (attributes.HasFlag(JSFunctionAttributeEnum.HasEngine)) values.Add(engine);
            int formals = parameterCount - values.Count;
            for (int i = 0; i < formals; i++) values.Add(Arg(args, i));
            engine.PushScriptObject(new StackFrame(scope, frameSize, engine));
            try
            {
                return method.Invoke(null, BindingFlags.DoNotWrapExceptions, null, values.ToArray(), null);
            }
            finally
            {
                engine.PopScriptObject();
            }
        }

        public override string ToString() => text;
    }

    public sealed class Closure : ScriptFunction
    {
        private readonly FunctionObject function;

        public Closure(FunctionObject function)
        {
            this.function = function;
            engine = function.engine;
            length = function.length;
            parent = engine.ScriptObjectStackTop();
        }

        internal override object Call(object thisob, object[] args) => function.Invoke(parent, thisob, args);

        public override string ToString() => function.ToString();
    }

    public static class FunctionDeclaration
    {
        public static Closure JScriptFunctionDeclaration(RuntimeTypeHandle handle, string name, string method_name, string[] formal_parameters,
            JSLocalField[] fields, bool must_save_stack_locals, bool hasArgumentsObject, string text, object declaringObject, VsaEngine engine) =>
            new Closure(new FunctionObject(handle, method_name, formal_parameters, fields, text, engine));
    }

    public static class FunctionExpression
    {
        public static FunctionObject JScriptFunctionExpression(RuntimeTypeHandle handle, string name, string method_name, string[] formal_parameters,
            JSLocalField[] fields, bool must_save_stack_locals, bool hasArgumentsObject, string text, VsaEngine engine) =>
            new FunctionObject(handle, method_name, formal_parameters, fields, text, engine);
    }
}

namespace Microsoft.JScript.Vsa
{
    public sealed class VsaEngine
    {
        private readonly Stack<ScriptObject> scopes = new();

        public static GlobalScope CreateEngineAndGetGlobalScope(bool fast, string[] assemblyNames)
        {
            VsaEngine engine = new VsaEngine();
            GlobalScope global = new GlobalScope(null, engine);
            engine.PushScriptObject(global);
            return global;
        }

        public ObjectConstructor GetOriginalObjectConstructor() => ObjectConstructor.Original;
        public RegExpConstructor GetOriginalRegExpConstructor() => GlobalObject.RegExp;
        public void PushScriptObject(ScriptObject obj) => scopes.Push(obj);
        public ScriptObject PopScriptObject() => scopes.Pop();
        public ScriptObject ScriptObjectStackTop() => scopes.Peek();
    }
}
