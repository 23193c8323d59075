/*
 * Two script-callable helpers turn user-typed condition strings into structures a search can use,
 * and they build their helper regular expressions once, on first call, into static fields.
 * String2NumberMap checks a comma-separated list of 1-based numbers and spans, where negatives
 * count back from a given length. It returns an object whose map holds single zero-based indices
 * and whose range array holds merged {min, max} spans. String2RegExp compiles a pattern string
 * either as a /body/flags literal or as escaped literal text.
 */
using Microsoft.JScript;
using Microsoft.JScript.Vsa;

public partial class ContextGrep : GlobalScope
{
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object String2NumberMap(object @this, VsaEngine engine, object strNumberArray, object length)
    {
        if (NumberMapPattern == null)
        {
            // Validates the whole input: items are integers or integer-integer spans, separated by
            // commas, with optional whitespace and minus signs.
            NumberMapPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("^\\s*(-?\\d+|-?\\d+\\s*-\\s*-?\\d+)\\s*(,\\s*-?\\d+\\s*|,\\s*-?\\d+\\s*-\\s*-?\\d+\\s*)*$", false, false, false);
        }
        if (RangeItemPattern == null)
        {
            // Built with the global flag so that each exec call below resumes at lastIndex and
            // walks the items one at a time.
            RangeItemPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("(-?\\d+)(?:\\s*-\\s*(-?\\d+))?", false, true, false);
        }

        // Any syntax error makes the call return undefined rather than a partial result.
        if (!Convert.ToBoolean(RegExpPrototype.test(NumberMapPattern, strNumberArray), true))
        {
            return Empty.Value;
        }

        JSObject map = engine.GetOriginalObjectConstructor().ConstructObject();
        ArrayObject range = Globals.ConstructArrayLiteral(new object[0]);
        JSObject result = engine.GetOriginalObjectConstructor().ConstructObject();
        result.SetMemberValue2("map", map);
        result.SetMemberValue2("range", range);
        LateBinding push = new LateBinding("push", range);
        LateBinding splice = new LateBinding("splice", range);
        double total = Convert.ToNumber(length);

        // Single numbers go into the map, spans into the range list (zero-based).
        RangeItemPattern.lastIndex = 0;
        object match;
        while (Convert.ToBoolean(match = RegExpPrototype.exec(RangeItemPattern, strNumberArray), true))
        {
            ScriptObject groups = (ScriptObject)match;
            double min = Convert.ToNumber(groups[1]);
            double max = Convert.ToNumber(groups[2]);
            // Zero is not a valid 1-based position, so the whole list is rejected.
            if (min == 0)
            {
                return Empty.Value;
            }
            if (min < 0)
            {
                // A negative value counts from the end: with total 10, -1 becomes 10 and -3
                // becomes 8. A value reaching past the start clamps to 1, and the decrement then
                // makes it zero-based.
                min = -min > total ? 1 : total + min + 1;
            }
            min--;
            // Group 2 is empty for a lone number, so only spans take this branch.
            if (Convert.ToBoolean(groups[2], true))
            {
                if (max == 0)
                {
                    return Empty.Value;
                }
                if (max < 0)
                {
                    max = -max > total ? 1 : total + max + 1;
                }
                max--;
                // A reversed span such as 5-2 is normalised to 2-5 before storing.
                if (min > max)
                {
                    double swap = max;
                    max = min;
                    min = swap;
                }
                // A span such as 3-3 collapses to a single map entry.
                if (min == max)
                {
                    map[max] = true;
                }
                else
                {
                    JSObject item = engine.GetOriginalObjectConstructor().ConstructObject();
                    item.SetMemberValue2("min", min);
                    item.SetMemberValue2("max", max);
                    push.Call(new object[] { item }, false, false, engine);
                }
            }
            else
            {
                map[min] = true;
            }
        }

        // Grow each range over adjacent single numbers and fold overlapping ranges together.
        for (double i = 0; i < Convert.ToNumber(range.length); i++)
        {
            ScriptObject current = (ScriptObject)range[i];
            // Single entries absorbed by a span are deleted from the map. For example, span {2,4}
            // with map entries 1 and 5 grows to {1,5} and leaves both entries removed.
            LateBinding.DeleteMember(map, Convert.ToString(current["min"], true));
            while (In.JScriptIn(Convert.ToNumber(current["min"]) - 1, map))
            {
                current["min"] = Convert.ToNumber(current["min"]) - 1;
                LateBinding.DeleteMember(map, Convert.ToString(current["min"], true));
            }
            while (In.JScriptIn(Convert.ToNumber(current["max"]) + 1, map))
            {
                current["max"] = Convert.ToNumber(current["max"]) + 1;
                LateBinding.DeleteMember(map, Convert.ToString(current["max"], true));
            }
            // Walks backward from the end, so splicing out entry j does not shift the entries
            // still to be visited. For example, current {0,3} and other {2,6} become {0,6}, and
            // other is removed. An other lying wholly inside current is also removed.
            for (double j = Convert.ToNumber(range.length) - 1; j > i; j--)
            {
                ScriptObject other = (ScriptObject)range[j];
                bool merged = false;
                if (Convert.ToNumber(current["max"]) <= Convert.ToNumber(other["max"]) && Convert.ToNumber(current["max"]) >= Convert.ToNumber(other["min"]))
                {
                    current["max"] = other["max"];
                    merged = true;
                }
                if (Convert.ToNumber(current["min"]) <= Convert.ToNumber(other["max"]) && Convert.ToNumber(current["min"]) >= Convert.ToNumber(other["min"]))
                {
                    current["min"] = other["min"];
                    merged = true;
                }
                if (merged || (Convert.ToNumber(other["min"]) >= Convert.ToNumber(current["min"]) && Convert.ToNumber(other["max"]) <= Convert.ToNumber(current["max"])))
                {
                    splice.Call(new object[] { j, 1 }, false, false, engine);
                }
            }
        }
        return result;
    }

    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object String2RegExp(object @this, VsaEngine engine, object strPattern, object bRegExp, object bIgnoreCase)
    {
        if (QuotedStringPattern == null)
        {
            QuotedStringPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("^'.+'$", false, false, false);
        }
        if (RegExpLiteralPattern == null)
        {
            RegExpLiteralPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("^\\/((?:\\\\.|.)+)\\/([^\\/]*)$", false, false, false);
        }
        if (SingleQuoteContentPattern == null)
        {
            SingleQuoteContentPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("^'(.*)'$", false, false, false);
        }
        if (SpecialCharPattern == null)
        {
            SpecialCharPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("[^\\w\\u007f-\\uffff]", false, true, false);
        }

        // A placeholder instance that compile overwrites with the real source and flags.
        RegExpObject expression = GlobalObject.RegExp.CreateInstance(".");
        // A pattern wrapped in single quotes is always matched as literal text, even in regex
        // mode.
        bool quoted = Convert.ToBoolean(RegExpPrototype.test(QuotedStringPattern, strPattern), true);
        if (Convert.ToBoolean(bRegExp, true) && !quoted)
        {
            // Splits /body/flags. The body may contain escaped characters, including slashes.
            object parts = StringPrototype.match(strPattern, engine, RegExpLiteralPattern);
            if (!Convert.ToBoolean(parts, true))
            {
                // Input that is not in literal form is retried as plain text, with the same case
                // setting.
                return String2RegExp(@this, engine, strPattern, false, bIgnoreCase);
            }
            ScriptObject groups = (ScriptObject)parts;
            try
            {
                // The flags come from the literal itself, so bIgnoreCase has no effect in this
                // branch.
                return RegExpPrototype.compile(expression, groups[1], groups[2]);
            }
            catch (System.Exception)
            {
                // An invalid body or invalid flags yields null for the caller to detect.
                return null;
            }
        }

        // Quoted or plain text is matched literally.
        if (quoted)
        {
            // Strips the surrounding quotes and keeps the content.
            strPattern = StringPrototype.replace(strPattern, SingleQuoteContentPattern, "$1");
        }
        // Backslash-escapes every character that is neither a word character nor at or above
        // U+007F, so that "a.b" becomes "a\.b".
        object escaped = StringPrototype.replace(strPattern, SpecialCharPattern, "\\$&");
        return RegExpPrototype.compile(expression, escaped, Convert.ToBoolean(bIgnoreCase, true) ? "i" : "");
    }
}
