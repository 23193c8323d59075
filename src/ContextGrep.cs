/*
 * Builds JScript lookup functions at run time and writes lines to the script output stream.
 * CreateLookupFunction takes every value after the first of the array-like it receives. It turns
 * each into a quoted string literal and passes parameter names $0..$n-1 plus a return body to the
 * global Function constructor, so calling the result with an index yields the matching string. The
 * escaping pattern is a static shared by all calls and built on first use.
 */
using Microsoft.JScript;
using Microsoft.JScript.Vsa;

public partial class ContextGrep : GlobalScope
{
    public static RegExpObject EscapePattern, AnsiEscapePattern, ColorPattern, NumberMapPattern, RangeItemPattern, QuotedStringPattern, RegExpLiteralPattern,
        SingleQuoteContentPattern, SpecialCharPattern, MatchAllPattern, PathPrefixPattern, WildcardCharacterPattern, PathSeparatorPattern, RegexEscapePattern,
        AnsiSplitRegex, ColorCodeRegex;
    public static ScriptFunction PretreatmentArgumentsFunction, MainFunction, WorkFunction, TestLineFunction, ErrorFunction, UsageFunction, String2NumberMapFunction,
        SearchFilesFunction, FileReadAllFunction, String2RegExpFunction, ColorCode2AnsiColorFunction, AnsiConsoleColorFunction;
    public static object ScriptHost, Context, Context_version;
    public object FileSystem, pretreatment;

    /// <summary>
    /// The engine comes from the parent scope, so this scope runs on the same engine as its parent.
    /// </summary>
    public ContextGrep(GlobalScope parent) : base(parent, parent.engine)
    {
    }

    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object CreateLookupFunction(object @this, VsaEngine engine, object arguments)
    {
        object values;
        ArrayObject parameters;
        double index;
        object result;
        LateBinding sliceBinding = new LateBinding("slice");
        LateBinding lengthBinding = new LateBinding("length");
        Relational comparison = new Relational((int)JSToken.LessThan);
        // Built once and then reused by later calls; the third constructor flag makes it global,
        // so every non-word character is matched, not just the first.
        if (EscapePattern == null)
        {
            EscapePattern = ((RegExpObject)(engine.GetOriginalRegExpConstructor().Construct("\\W", false, true, false)));
        }
        LateBinding pushBinding = new LateBinding("push");
        LateBinding pushBodyBinding = new LateBinding("push");
        LateBinding valuesLengthBinding = new LateBinding("length");
        LateBinding joinBinding = new LateBinding("join");
        sliceBinding.obj = Convert.ToObject(arguments, engine);
        // slice(1) drops the first element; only the rest become lookup entries.
        values = sliceBinding.Call(new object[] {1}, false, /* construct? */ false, engine);
        parameters = Globals.ConstructArrayLiteral(new object[0]);
        index = 0;
        ArrayObject target;
        while (true)
        {
            Relational comparer = comparison;
            object boxedIndex = index;
            lengthBinding.obj = Convert.ToObject(values, engine);
            // The length is read again on each pass, and the loop ends once index is no longer
            // less than it.
            if (!(comparer.EvaluateRelational(boxedIndex, lengthBinding.GetNonMissingValue()) < 0))
            {
                break;
            }
            // Overwrites each element in place with a quoted literal whose non-word characters get
            // a backslash, e.g. b.c becomes "b\.c", which JScript reads back as b.c.
            LateBinding.SetIndexedPropertyValueStatic(values, new object[] {index}, (("\"" + StringPrototype.replace((Convert.ToString(LateBinding.CallValue(((IActivationObject)(engine.ScriptObjectStackTop())).GetDefaultThisObject(), values, new object[] {index}, false, /* brackets? */ true, engine), /* noNaNs? */ true) + ""), EscapePattern, "\\$&")) + "\""));
            ArrayObject current = parameters;
            target = current;
            pushBinding.obj = target;
            // One parameter name per value ($0, $1, ...), although the body only reads $0.
            LateBinding.CallValue(
              current,
              pushBinding.GetNonMissingValue(),
              new object[] {("$" + Convert.ToString(index))},
              false,
              /* construct? */ false,
              engine);
            index = index + 1;
        }
        ArrayObject paramList = parameters;
        ArrayObject pushTarget = paramList;
        pushBodyBinding.obj = pushTarget;
        object pushFunction = pushBodyBinding.GetNonMissingValue();
        object[] pushArgs = new object[] {null};
        object[] pushArgsRef = pushArgs;
        int pushArgsIndex = 0;
        object[] bodyItems = new object[] {null};
        int bodyItemsIndex = 0;
        valuesLengthBinding.obj = Convert.ToObject(values, engine);
        string body;
        // With no values the body stays empty, so the built function returns undefined.
        if (Convert.ToBoolean(valuesLengthBinding.GetNonMissingValue(), /* noNaNs? */ true))
        {
            string prefix = "return [";
            joinBinding.obj = Convert.ToObject(values, engine);
            // For values "a" and "b.c" the body is return ["a","b\.c"][$0], so calling the result
            // with 1 gives b.c.
            body = ((prefix + Convert.ToString(joinBinding.Call(new object[] {","}, false, /* construct? */ false, engine), /* noNaNs? */ true)) + "][$0]");
        }
        else
        {
            body = "";
        }
        bodyItems[bodyItemsIndex] = body;
        // The body is pushed as a one-element array; Function turns it into a string, which for
        // one element is the body text itself.
        pushArgsRef[pushArgsIndex] = Globals.ConstructArrayLiteral(bodyItems);
        LateBinding.CallValue(
          paramList,
          pushFunction,
          pushArgs,
          false,
          /* construct? */ false,
          engine);
        // Function.apply treats every element but the last as a parameter name and the last as the
        // body.
        result = FunctionPrototype.apply(GlobalObject.Function, @this, parameters);
        return result;
    }

    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static void PrintLine(object @this, VsaEngine engine, object str)
    {
        // The argument is converted with the script's string rules before it is written as one
        // line.
        ScriptStream.WriteLine(Convert.ToString(str, /* noNaNs? */ true));
    }
}
