/*
 * Prints blocks of lines from a JScript array, each starting at a line that matches key1 and
 * ending at a line that matches key2 or a fixed count of lines later, widened by context_from
 * lines before and context_to lines after. workFunction copies and normalizes the options, then
 * moves a single index through the lines with a three-state machine. FindStart locates the opening
 * match, FindEnd the closing match, and Output settles the context window, prints it and resets
 * for the next block. The private Js* helpers wrap JScript late binding so the state machine can
 * read, write and call members of script objects with JScript arithmetic.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Microsoft.JScript;
using Microsoft.JScript.Vsa;

[CompilerGlobalScope]
public partial class ContextGrep : GlobalScope
{
    /// <summary>
    /// States of the scan in workFunction. A state change made while handling one line takes effect
    /// from the next index, unless the code first steps the index back by one.
    /// </summary>
    private const int FindStart = 1;
    private const int FindEnd = 2;
    private const int Output = 3;

    /// <summary>
    /// Returns 0 when at least one block was printed and 1 when none was. It returns undefined
    /// right after the first block when option.global is falsy, and null when a required option is
    /// missing.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object workFunction(object @this, VsaEngine engine, object Lines, object option_bak)
    {
        // The ESC[ pattern is built once and cached in the shared static field, then reused by
        // every later call.
        if (AnsiEscapePattern == null)
        {
            AnsiEscapePattern = (RegExpObject) engine.GetOriginalRegExpConstructor().Construct("\\x1b\\[", false, true, false);
        }

        // Copies option_bak shallowly into a new object, so the conversions below never write into
        // the caller's options.
        object option = engine.GetOriginalObjectConstructor().ConstructObject();
        IEnumerator keys = ForIn.JScriptGetEnumerator(Convert.ToForInObject(option_bak, engine));
        while (keys.MoveNext())
        {
            object key = keys.Current;
            JsSetItem(option, key, JsGetItem(engine, option_bak, key));
        }

        // A string bound is passed to String2NumberMap together with the line count. The mapped
        // value replaces the string only when it is truthy, so a falsy result leaves the original
        // string in place to act as a pattern.
        foreach (string name in new[] { "context_from", "context_to", "key1", "key2" })
        {
            if (string.Equals(Typeof.JScriptTypeof(JsGet(engine, option, name)), "string"))
            {
                object mapped = String2NumberMap(JsThis(engine), engine, JsGet(engine, option, name), JsGet(engine, Lines, "length"));
                if (Convert.ToBoolean(mapped, true))
                {
                    JsSet(engine, option, name, mapped);
                }
            }
        }

        // JScript loose equality with null also matches undefined, so an option that is absent or
        // was set to undefined stops the run before any scanning.
        if (Equality.JScriptEquals(JsGet(engine, option, "context_from"), null)
            || Equality.JScriptEquals(JsGet(engine, option, "key1"), null)
            || Equality.JScriptEquals(JsGet(engine, option, "key2"), null)
            || Equality.JScriptEquals(JsGet(engine, option, "context_to"), null))
        {
            Error(JsThis(engine), engine, "未指定有效的匹配条件");
            return null;
        }

        // repeatCount counts consecutive key1 or key2 hits in a repeat run. lastEnd is the last
        // line that a new key1 match must lie beyond. defaultStart is the fallback first output
        // line, which moves past each printed block.
        int state = FindStart;
        double repeatCount = 0;
        object lastEnd = -1;
        object defaultStart = 0;
        bool printed = false;
        object outStart = null;
        object matchStart = null;
        object matchEnd = null;
        object outEnd = null;
        object index = !Convert.ToBoolean(JsGet(engine, option, "strictly_context"), true) ? (object) 0 : defaultStart;

        // The loop increment always advances by one. The code sets index to the line before the
        // one it wants handled next, as with index - 1 or outStart - 1.
        for (; Relational.JScriptCompare(index, JsGet(engine, Lines, "length")) < 0; index = Convert.ToNumber(index) + 1)
        {
            if (state == FindStart)
            {
                object found = TestLine(JsThis(engine), engine, JsGetItem(engine, Lines, index), index, JsGet(engine, option, "key1"));
                // A key1 hit at or before lastEnd does not count, which keeps overlapping mode
                // from matching the same opening lines a second time.
                bool matched = Relational.JScriptCompare(index, lastEnd) > 0 && found != null;

                // No usable key1 hit and no repeat run in progress: this line only moves the
                // candidate output start. With a numeric context_from of 2 at index 5, outStart
                // becomes 3. A pattern context_from sets outStart to the newest line that matches
                // it.
                if (!matched && !(Convert.ToBoolean(JsGet(engine, option, "repeat_key1"), true) && repeatCount != 0))
                {
                    object contextFrom = JsGet(engine, option, "context_from");
                    if (!GlobalObject.isNaN(contextFrom))
                    {
                        outStart = Relational.JScriptCompare(JsAdd(index, 1), contextFrom) >= 0
                            ? JsSubtract(index, contextFrom)
                            : null;
                    }
                    else
                    {
                        outStart = TestLine(JsThis(engine), engine, JsGetItem(engine, Lines, index), index, contextFrom) != null
                            ? index
                            : outStart;
                    }
                    continue;
                }

                if (matched)
                {
                    // In strict mode a key1 hit counts only after a context start line has been
                    // seen.
                    if (Convert.ToBoolean(JsGet(engine, option, "strictly_context"), true) && outStart == null)
                    {
                        continue;
                    }
                    repeatCount += 1;
                }
                if (matchStart == null)
                {
                    matchStart = index;
                }
                // When TestLine returns a non-null value, the scan index jumps to that value.
                if (found != null)
                {
                    index = found;
                }
                // With repeat_key1 set, consecutive key1 lines are absorbed into one match before
                // the end is searched. The last line is excluded so the block can still be closed.
                if (Convert.ToBoolean(JsGet(engine, option, "repeat_key1"), true) && matched && Relational.JScriptCompare(index, JsSubtract(JsGet(engine, Lines, "length"), 1)) < 0)
                {
                    continue;
                }
                // The repeat run ended on a line that does not match, so the index steps back to
                // the last matching line.
                if (!matched && Relational.JScriptCompare(index, 0) > 0)
                {
                    index = Convert.ToNumber(index) - 1;
                }
                repeatCount = 0;

                // A non-numeric key2 is searched for in FindEnd, unless it is strictly false. A
                // numeric key2 ends the match that many lines later, clamped to the last line:
                // with index 10, key2 3 and 12 lines, the match ends at 11.
                if (GlobalObject.isNaN(JsGet(engine, option, "key2")))
                {
                    state = !StrictEquality.JScriptStrictEquals(JsGet(engine, option, "key2"), false) ? FindEnd : Output;
                    matchEnd = !StrictEquality.JScriptStrictEquals(JsGet(engine, option, "key2"), false) ? null : index;
                }
                else
                {
                    state = Output;
                    object end = JsAdd(index, JsGet(engine, option, "key2"));
                    index = Relational.JScriptCompare(end, JsGet(engine, Lines, "length")) >= 0
                        ? JsSubtract(JsGet(engine, Lines, "length"), 1)
                        : end;
                    matchEnd = index;
                }

                // A numeric context_from puts outStart that many lines before matchStart, falling
                // back to defaultStart near the top. matchStart 5 with context_from 2 gives 3.
                if (!GlobalObject.isNaN(JsGet(engine, option, "context_from")))
                {
                    outStart = Relational.JScriptCompare(matchStart, JsGet(engine, option, "context_from")) >= 0
                        ? JsSubtract(matchStart, JsGet(engine, option, "context_from"))
                        : defaultStart;
                }

                // In loose mode, a match that already reaches the last line goes straight to
                // Output. The decrement makes the loop revisit this same line in Output state.
                if (!Convert.ToBoolean(JsGet(engine, option, "strictly_context"), true)
                    && Relational.JScriptCompare(index, JsSubtract(JsGet(engine, Lines, "length"), 1)) >= 0)
                {
                    matchEnd = index;
                    index = Convert.ToNumber(index) - 1;
                    state = Output;
                    continue;
                }

                // Stored as an inclusive last index, clamped to length - 1; Output later adds one
                // to make it the exclusive end of the slice.
                if (!GlobalObject.isNaN(JsGet(engine, option, "context_to"))
                    && StrictEquality.JScriptStrictEquals(JsGet(engine, option, "key2"), false))
                {
                    object end = JsAdd(index, JsGet(engine, option, "context_to"));
                    outEnd = Relational.JScriptCompare(end, JsSubtract(JsGet(engine, Lines, "length"), 1)) >= 0
                        ? JsSubtract(JsGet(engine, Lines, "length"), 1)
                        : end;
                    state = Output;
                }
            }
            else if (state == FindEnd)
            {
                // Scans forward for key2. With repeat_key2 set, a run of consecutive key2 lines
                // extends matchEnd to the run's last line.
                object endFound = TestLine(JsThis(engine), engine, JsGetItem(engine, Lines, index), index, JsGet(engine, option, "key2"));
                if (Convert.ToBoolean(endFound, true))
                {
                    repeatCount += 1;
                }
                if (!Convert.ToBoolean(endFound, true)
                    && !(Convert.ToBoolean(JsGet(engine, option, "repeat_key2"), true) && repeatCount != 0))
                {
                    continue;
                }
                matchEnd = index;
                if (Convert.ToBoolean(JsGet(engine, option, "repeat_key2"), true) && Convert.ToBoolean(endFound, true) && Relational.JScriptCompare(index, JsSubtract(JsGet(engine, Lines, "length"), 1)) < 0)
                {
                    continue;
                }
                // The run ended on a line that does not match key2, so the end moves back to the
                // last hit.
                if (!Convert.ToBoolean(endFound, true))
                {
                    index = Convert.ToNumber(index) - 1;
                    matchEnd = index;
                }
                repeatCount = 0;
                // Any falsy outStart, including 0, is replaced by defaultStart here.
                if (!Convert.ToBoolean(outStart, true))
                {
                    outStart = defaultStart;
                }
                if (!GlobalObject.isNaN(JsGet(engine, option, "context_to")))
                {
                    // Unlike the FindStart path, this end is clamped to length. The decrement
                    // makes Output run on the current line.
                    object end = JsAdd(index, JsGet(engine, option, "context_to"));
                    outEnd = Relational.JScriptCompare(end, JsGet(engine, Lines, "length")) > 0
                        ? JsGet(engine, Lines, "length")
                        : end;
                    index = Convert.ToNumber(index) - 1;
                }
                else if (!Convert.ToBoolean(JsGet(engine, option, "strictly_context"), true)
                    && Relational.JScriptCompare(index, JsSubtract(JsGet(engine, Lines, "length"), 1)) >= 0)
                {
                    index = Convert.ToNumber(index) - 1;
                }
                state = Output;
            }
            else if (state == Output)
            {
                object contextFrom = JsGet(engine, option, "context_from");
                // For a context_from object that has a range property, outStart becomes matchStart
                // when any key of its map is at or beyond matchStart. Otherwise a missing start
                // falls back to defaultStart.
                if (string.Equals(Typeof.JScriptTypeof(contextFrom), "object") && In.JScriptIn("range", contextFrom))
                {
                    IEnumerator rangeKeys = ForIn.JScriptGetEnumerator(Convert.ToForInObject(JsGet(engine, contextFrom, "map"), engine));
                    while (rangeKeys.MoveNext())
                    {
                        object key = rangeKeys.Current;
                        outStart = Relational.JScriptCompare(key, matchStart) >= 0 ? matchStart : outStart;
                    }
                }
                else
                {
                    outStart = outStart ?? defaultStart;
                }

                bool ready = false;
                // A pattern context_to keeps the machine in Output, checking one line per step,
                // until a line matches; the slice end then includes that line. In loose mode,
                // reaching the last line also closes the block.
                if (GlobalObject.isNaN(JsGet(engine, option, "context_to")))
                {
                    if (Equality.JScriptEquals(index, JsSubtract(JsGet(engine, Lines, "length"), 1))
                        && !Convert.ToBoolean(JsGet(engine, option, "strictly_context"), true))
                    {
                        ready = true;
                        outEnd = JsAdd(index, 1);
                    }
                    else if (TestLine(JsThis(engine), engine, JsGetItem(engine, Lines, index), index, JsGet(engine, option, "context_to")) != null)
                    {
                        ready = true;
                        index = Convert.ToNumber(index) + 1;
                        outEnd = index;
                    }
                }
                else
                {
                    // For a numeric context_to, turns the inclusive outEnd from the earlier states
                    // into an exclusive end, or computes one from index when none was set.
                    ready = true;
                    outEnd = outEnd == null
                        ? JsAdd(index, JsGet(engine, option, "context_to"))
                        : JsAdd(outEnd, 1);
                }

                if (ready)
                {
                    // Clamps the window so the matched lines are always printed: outStart never
                    // after matchStart, and outEnd at least matchEnd + 1.
                    if (Relational.JScriptCompare(outStart, matchStart) > 0)
                    {
                        outStart = matchStart;
                    }
                    if (Relational.JScriptCompare(outEnd, matchEnd) <= 0)
                    {
                        outEnd = JsAdd(matchEnd, 1);
                    }
                    // An empty Echo separates consecutive printed blocks.
                    if (printed)
                    {
                        JsCall(engine, ScriptHost, "Echo", "");
                    }

                    if (!Convert.ToBoolean(JsGet(engine, option, "color"), true)
                        && !Convert.ToBoolean(JsGet(engine, option, "number"), true))
                    {
                        JsCall(engine, ScriptHost, "Echo", JsCall(engine, JsCall(engine, Lines, "slice", outStart, outEnd), "join", "\r\n"));
                    }
                    else
                    {
                        object slice = JsCall(engine, Lines, "slice", outStart, outEnd);

                        if (Convert.ToBoolean(JsGet(engine, option, "color"), true))
                        {
                            for (object line = 0; Relational.JScriptCompare(line, JsGet(engine, slice, "length")) < 0; line = Convert.ToNumber(line) + 1)
                            {
                                // Every ESC[ already present in a line is rewritten as ESC[ESC
                                // before any coloring is added.
                                JsSetItem(slice, line, JsCall(engine, JsGetItem(engine, slice, line), "replace", AnsiEscapePattern, "\u001B[\u001B"));
                            }
                            if (Convert.ToBoolean(JsGet(engine, option, "color_key"), true))
                            {
                                // Key lines are addressed relative to the slice. With outStart 3,
                                // matchStart 5 and matchEnd 6, slice entries 2 and 3 are wrapped
                                // in ESC[01;<color_key>m ... ESC[00m.
                                for (object line = JsSubtract(matchStart, outStart);
                                     Relational.JScriptCompare(line, JsSubtract(matchEnd, outStart)) <= 0;
                                     line = Convert.ToNumber(line) + 1)
                                {
                                    JsSetItem(slice, line, "\u001B[01;" + Convert.ToString(JsGet(engine, option, "color_key"), true) + "m"
                                        + Convert.ToString(JsGetItem(engine, slice, line), true) + "\u001B[00m");
                                }
                            }
                        }

                        // Line numbers are 1-based in the whole array (outStart + line + 1). They
                        // are added after key coloring, so the prefix stays outside the key color.
                        if (Convert.ToBoolean(JsGet(engine, option, "number"), true))
                        {
                            for (object line = 0; Relational.JScriptCompare(line, JsGet(engine, slice, "length")) < 0; line = Convert.ToNumber(line) + 1)
                            {
                                object lineNumber = JsAdd(JsAdd(outStart, line), 1);
                                string prefix;
                                if (Convert.ToBoolean(JsGet(engine, option, "color_info"), true))
                                {
                                    prefix = "\u001B[01;" + Convert.ToString(JsGet(engine, option, "color_info"), true) + "m"
                                        + Convert.ToString(lineNumber, true) + ":\u001B[00m";
                                }
                                else
                                {
                                    prefix = Convert.ToString(lineNumber, true) + ":";
                                }
                                JsSetItem(slice, line, JsAdd(prefix, JsGetItem(engine, slice, line)));
                            }
                        }

                        if (!Convert.ToBoolean(JsGet(engine, option, "color"), true))
                        {
                            System.Console.WriteLine(JsCall(engine, slice, "join", "\r\n"));
                        }
                        else
                        {
                            // Colored text goes through AnsiConsoleColorFunction, and the
                            // following WriteLine ends the line.
                            LateBinding.CallValue(JsThis(engine), AnsiConsoleColorFunction, new object[] { JsCall(engine, slice, "join", "\r\n") }, false, false, engine);
                            System.Console.WriteLine("");
                        }
                    }

                    printed = true;
                    state = FindStart;
                    // Without overlap, scanning resumes at outEnd + 1 and no earlier key1 line can
                    // match. With overlap, it restarts at outStart, while lastEnd = matchEnd still
                    // blocks the lines already matched.
                    index = !Convert.ToBoolean(JsGet(engine, option, "overlap"), true) ? outEnd : JsSubtract(outStart, 1);
                    lastEnd = !Convert.ToBoolean(JsGet(engine, option, "overlap"), true) ? outEnd : matchEnd;
                    repeatCount = 0;
                    // Moves the fallback start to the next scanned line, so a later block without
                    // an explicit start does not reach back before it.
                    defaultStart = JsAdd(index, 1);
                    outEnd = null;
                    outStart = null;
                    matchEnd = null;
                    matchStart = null;
                    if (!Convert.ToBoolean(JsGet(engine, option, "global"), true))
                    {
                        return Empty.Value;
                    }
                }
            }
        }

        return !printed ? 1 : 0;
    }

    /// <summary>
    /// The default this object of the scope on top of the engine's script object stack, passed to
    /// script functions as their this.
    /// </summary>
    private static object JsThis(VsaEngine engine)
    {
        return ((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject();
    }

    /// <summary>
    /// Reads a named property through late binding after converting the target to a script object.
    /// </summary>
    private static object JsGet(VsaEngine engine, object target, string name)
    {
        LateBinding binding = new LateBinding(name);
        binding.obj = Convert.ToObject(target, engine);
        return binding.GetNonMissingValue();
    }

    private static void JsSet(VsaEngine engine, object target, string name, object value)
    {
        LateBinding binding = new LateBinding(name);
        binding.obj = Convert.ToObject(target, engine);
        binding.SetValue(value);
    }

    /// <summary>
    /// Calls a named method of the converted target with the given arguments.
    /// </summary>
    private static object JsCall(VsaEngine engine, object target, string name, params object[] args)
    {
        LateBinding binding = new LateBinding(name);
        binding.obj = Convert.ToObject(target, engine);
        return binding.Call(args, false, false, engine);
    }

    /// <summary>
    /// Reads target[index] through a bracket-style late-bound access.
    /// </summary>
    private static object JsGetItem(VsaEngine engine, object target, object index)
    {
        return LateBinding.CallValue(JsThis(engine), target, new object[] { index }, false, true, engine);
    }

    private static void JsSetItem(object target, object index, object value)
    {
        LateBinding.SetIndexedPropertyValueStatic(target, new object[] { index }, value);
    }

    /// <summary>
    /// Uses JScript + semantics, so a string operand gives concatenation instead of numeric
    /// addition.
    /// </summary>
    private static object JsAdd(object left, object right)
    {
        return new Plus().EvaluatePlus(left, right);
    }

    /// <summary>
    /// Always numeric: both operands go through JScript ToNumber, so a null operand counts as 0.
    /// </summary>
    private static object JsSubtract(object left, object right)
    {
        return Convert.ToNumber(left) - Convert.ToNumber(right);
    }
}
