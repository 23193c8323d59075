/*
 * Writes text containing ANSI color escape sequences to the console, turning each sequence into a
 * System.Console color change instead of printing it, on the JScript .NET runtime.
 * ansisys_ConsoleColor splits the text with a shared global regular expression through a
 * late-bound replace call. ApplyAnsiCodes runs once per match as the replace callback: plain runs
 * are written out, an escaped escape writes a literal ESC[, and each two-digit code sets the
 * foreground or background color or resets both. Color digits are mapped to names through
 * LookUpConsoleColorName, and the callback reads the lookup function from slot 1 of its caller's
 * stack frame, so it must run while that frame sits beneath it on the engine's scope stack. Main
 * creates the engine, pushes the ContextGrep scope, calls Run and pops the scope.
 */
using System;

public partial class ContextGrep : Microsoft.JScript.GlobalScope
{
    /// <summary>
    /// Lowercases the argument through a late-bound toLowerCase call, so the match ignores case,
    /// then strict-compares it against eight names. Black through white give "30" to "37" in that
    /// order; for example, "Cyan" becomes "cyan" and returns "36". Any other name returns null.
    /// </summary>
    [Microsoft.JScript.JSFunction(Microsoft.JScript.JSFunctionAttributeEnum.HasThisObject | Microsoft.JScript.JSFunctionAttributeEnum.IsNested | Microsoft.JScript.JSFunctionAttributeEnum.HasEngine)]
    public static string ColorNameToAnsiCode(object @this, Microsoft.JScript.Vsa.VsaEngine engine, object strColor)
    {
        string result = null;
        Microsoft.JScript.LateBinding toLowerCaseBinding = new Microsoft.JScript.LateBinding("toLowerCase");
        // ToObject wraps the value so that the member lookup by name can find toLowerCase on a
        // primitive string.
        toLowerCaseBinding.obj = Microsoft.JScript.Convert.ToObject(strColor, engine);
        object lowerColor = toLowerCaseBinding.Call(new object[] { }, false, false, engine);
        if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "black"))
        {
            result = "30";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "red"))
        {
            result = "31";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "green"))
        {
            result = "32";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "yellow"))
        {
            result = "33";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "blue"))
        {
            result = "34";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "magenta"))
        {
            result = "35";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "cyan"))
        {
            result = "36";
        }
        else if (Microsoft.JScript.StrictEquality.JScriptStrictEquals(lowerColor, "white"))
        {
            result = "37";
        }

        return result;
    }

    /// <summary>
    /// Prints strText with its ANSI color codes applied to the console. It builds the callback and
    /// the lookup function, stores both in this frame, and lets replace drive the callback over
    /// every match.
    /// </summary>
    [Microsoft.JScript.JSFunction(Microsoft.JScript.JSFunctionAttributeEnum.HasThisObject | Microsoft.JScript.JSFunctionAttributeEnum.HasStackFrame | Microsoft.JScript.JSFunctionAttributeEnum.HasEngine)]
    public static void ansisys_ConsoleColor(object @this, Microsoft.JScript.Vsa.VsaEngine engine, object strText)
    {
        Microsoft.JScript.FunctionObject applyAnsiCodes;
        Microsoft.JScript.ScriptFunction AnsiColor2ConsoleColor;
        Microsoft.JScript.LateBinding replaceBinding = new Microsoft.JScript.LateBinding("replace");
        if (ContextGrep.AnsiSplitRegex == null)
        {
            // Built once and cached in a static field, and the third argument sets the global flag
            // so replace visits every match. The alternatives are tried in order: a run of non-ESC
            // characters, ESC[ESC captured as group 1, ESC[ followed by two-digit codes joined by
            // semicolons and ending in m with the codes captured as group 2, or else any single
            // character. For example, "ab" ESC "[31;44mc" yields "ab", then codes "31;44", then
            // "c".
            ContextGrep.AnsiSplitRegex = (Microsoft.JScript.RegExpObject)engine.GetOriginalRegExpConstructor().Construct("[^\\x1b]+|(\\x1b\\[\\x1b)|\\x1b\\[(\\d\\d(?:;\\d\\d)*)m|.", false, true, false);
        }

        // Wraps ApplyAnsiCodes as a script function with parameters $0 to $3, which replace fills
        // with the whole match, group 1, group 2 and the offset. ApplyAnsiCodes reads
        // AnsiColor2ConsoleColor from the enclosing frame, not from the slot listed here.
        applyAnsiCodes = Microsoft.JScript.FunctionExpression.JScriptFunctionExpression(typeof(ContextGrep).TypeHandle, "anonymous 5", nameof(ApplyAnsiCodes),
            new string[] {
                "$0",
                "$1",
                "$2",
                "$3"},
            new Microsoft.JScript.JSLocalField[] {
                new Microsoft.JScript.JSLocalField("$0", typeof(Object).TypeHandle, 0),
                new Microsoft.JScript.JSLocalField("$1", typeof(Object).TypeHandle, 1),
                new Microsoft.JScript.JSLocalField("$2", typeof(Object).TypeHandle, 2),
                new Microsoft.JScript.JSLocalField("$3", typeof(Object).TypeHandle, 3),
                new Microsoft.JScript.JSLocalField("return value", typeof(Object).TypeHandle, 4),
                new Microsoft.JScript.JSLocalField("$2_regexp", typeof(Microsoft.JScript.RegExpObject).TypeHandle, 5),
                new Microsoft.JScript.JSLocalField("exec", typeof(Object).TypeHandle, 6),
                new Microsoft.JScript.JSLocalField("AnsiColor2ConsoleColor", typeof(Microsoft.JScript.ScriptFunction).TypeHandle, 7)
            }, false, false,
            "function($0,$1,$2,$3){\r\n\t\t\t\tif($1)return Console.Write('\\x1b[')\r\n\t\t\t\tif($2){\r\n\t\t\t\t\tvar $2_regexp = /(\\d)(\\d)/g\r\n\t\t\t\t\tvar exec\r\n\t\t\t\t\twhile(exec = $2_regexp.exec($2)){\r\n\t\t\t\t\t\tif(exec[0]=='00'){\r\n\t\t\t\t\t\t\tConsole.ResetColor()\r\n\t\t\t\t\t\t} else if(exec[1]=='3'){\r\n\t\t\t\t\t\t\tConsole.ForegroundColor = AnsiColor2ConsoleColor(exec[2])\r\n\t\t\t\t\t\t} else if(exec[1]=='4'){\r\n\t\t\t\t\t\t\tConsole.BackgroundColor = AnsiColor2ConsoleColor(exec[2])\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t}\r\n\t\t\t\t} else {\r\n\t\t\t\t\tConsole.Write($0)\r\n\t\t\t\t}\r\n\t\t\t}",
            engine);

        // Declares the nested lookup function, backed by LookUpConsoleColorName, that turns a
        // digit from 0 to 7 into a console color name.
        AnsiColor2ConsoleColor = Microsoft.JScript.FunctionDeclaration.JScriptFunctionDeclaration(typeof(ContextGrep).TypeHandle, "AnsiColor2ConsoleColor", nameof(LookUpConsoleColorName),
            new string[] {
                "strColor"}, new Microsoft.JScript.JSLocalField[] {
            new Microsoft.JScript.JSLocalField("strColor", typeof(Object).TypeHandle, 0),
            new Microsoft.JScript.JSLocalField("ConsoleColorList", typeof(Object).TypeHandle, 1),
            new Microsoft.JScript.JSLocalField("return value", typeof(Object).TypeHandle, 2)}, false, false,
            "function AnsiColor2ConsoleColor(strColor){\r\n\t\t\tvar ConsoleColorList = {\r\n\t\t\t\t'0':'Black',\r\n\t\t\t\t'1':'Red',\r\n\t\t\t\t'2':'Green',\r\n\t\t\t\t'3':'Yellow',\r\n\t\t\t\t'4':'Blue',\r\n\t\t\t\t'5':'Magenta',\r\n\t\t\t\t'6':'Cyan',\r\n\t\t\t\t'7':'White'\r\n\t\t\t}\r\n\t\t\treturn(ConsoleColorList[strColor])\r\n\t\t}",
            null, engine);
        object[] localVars;
        // Publishes the text and the lookup function in this frame's slots 0 and 1. ApplyAnsiCodes
        // finds this frame as the parent of the stack top and reads slot 1, so these stores must
        // happen before replace runs.
        localVars = ((Microsoft.JScript.StackFrame)engine.ScriptObjectStackTop()).localVars;
        localVars[0] = strText;
        localVars[1] = AnsiColor2ConsoleColor;

        replaceBinding.obj = Microsoft.JScript.Convert.ToObject(strText, engine);
        // The string returned by replace is not kept. All output happens inside the callback as
        // each match is visited, so the pieces reach the console in text order.
        replaceBinding.Call(new object[] {
            ContextGrep.AnsiSplitRegex,
            new Microsoft.JScript.Closure(applyAnsiCodes)}, false, false, engine);
        // Reloads strText from slot 0 and writes both values back, keeping the locals and the
        // frame slots in step after the callbacks.
        strText = ((Microsoft.JScript.StackFrame)engine.ScriptObjectStackTop()).localVars[0];
        localVars = ((Microsoft.JScript.StackFrame)engine.ScriptObjectStackTop()).localVars;
        localVars[0] = strText;
        localVars[1] = AnsiColor2ConsoleColor;
    }

    /// <summary>
    /// Handles one match. A truthy escapedEscape (group 1) writes ESC[. Otherwise, truthy codes
    /// (group 2) are scanned two digits at a time. Otherwise the whole match, whether a plain run
    /// or a stray character, is written unchanged. It returns null in every branch, which would
    /// only become replacement text that the caller discards, and offset is never read.
    /// </summary>
    [Microsoft.JScript.JSFunction(Microsoft.JScript.JSFunctionAttributeEnum.HasThisObject | Microsoft.JScript.JSFunctionAttributeEnum.IsNested | Microsoft.JScript.JSFunctionAttributeEnum.HasEngine)]
    public static object ApplyAnsiCodes(object @this, Microsoft.JScript.Vsa.VsaEngine engine, object match, object escapedEscape, object codes, object offset)
    {
        object result = null;
        Microsoft.JScript.ScriptObject parentScope = engine.ScriptObjectStackTop().GetParent();
        object exec;
        // Takes the lookup function from slot 1 of the enclosing ansisys_ConsoleColor frame. The
        // cast to StackFrame requires that frame to be the parent of the current stack top.
        Microsoft.JScript.ScriptFunction AnsiColor2ConsoleColor = (Microsoft.JScript.ScriptFunction)Microsoft.JScript.Convert.ToObject2(
            ((Microsoft.JScript.StackFrame)parentScope).localVars[1], engine);
        parentScope.GetParent();

        if (ContextGrep.ColorCodeRegex == null)
        {
            // Shared global regex: each exec advances its lastIndex, and the final failing exec
            // resets it to 0, so the next call starts scanning at the beginning of its codes.
            ContextGrep.ColorCodeRegex = (Microsoft.JScript.RegExpObject)engine.GetOriginalRegExpConstructor().Construct("(\\d)(\\d)", false, true, false);
        }

        Microsoft.JScript.LateBinding execBinding = new Microsoft.JScript.LateBinding("exec");
        // Loose == comparers for the reset, foreground and background tests.
        Microsoft.JScript.Equality resetEquality = new Microsoft.JScript.Equality((int)Microsoft.JScript.JSToken.Equal);
        Microsoft.JScript.Equality foregroundEquality = new Microsoft.JScript.Equality((int)Microsoft.JScript.JSToken.Equal);
        Microsoft.JScript.Equality backgroundEquality = new Microsoft.JScript.Equality((int)Microsoft.JScript.JSToken.Equal);

        if (Microsoft.JScript.Convert.ToBoolean(escapedEscape, true))
        {
            System.Console.Write("\x1b[");
            result = null;
        }
        else if (Microsoft.JScript.Convert.ToBoolean(codes, true))
        {
            Microsoft.JScript.RegExpObject regex = ContextGrep.ColorCodeRegex;
            while (true)
            {
                execBinding.obj = regex;
                // Late-bound exec over the codes. For "31;44" it yields "31", then "44", then
                // null, which ends the loop. Each match array holds the pair at index 0 and the
                // two single digits at indices 1 and 2.
                exec = Microsoft.JScript.LateBinding.CallValue(regex, execBinding.GetNonMissingValue(), new object[] { codes }, false, false, engine);
                if (!Microsoft.JScript.Convert.ToBoolean(exec, true))
                {
                    break;
                }

                // Around each late-bound index into the match array, the lookup function is
                // written to the parent slot before the call and read back after it, so the local
                // copy and the frame slot stay in agreement across the call.
                parentScope = engine.ScriptObjectStackTop().GetParent();
                ((Microsoft.JScript.StackFrame)parentScope).localVars[1] = AnsiColor2ConsoleColor;
                parentScope.GetParent();
                object pair = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), exec, new object[] { 0 }, false, true, engine);
                parentScope = engine.ScriptObjectStackTop().GetParent();
                AnsiColor2ConsoleColor = (Microsoft.JScript.ScriptFunction)Microsoft.JScript.Convert.ToObject2(((Microsoft.JScript.StackFrame)parentScope).localVars[1], engine);
                parentScope.GetParent();
                // The pair "00" restores the console's default foreground and background colors.
                if (resetEquality.EvaluateEquality(pair, "00"))
                {
                    System.Console.ResetColor();
                }
                else
                {
                    parentScope = engine.ScriptObjectStackTop().GetParent();
                    ((Microsoft.JScript.StackFrame)parentScope).localVars[1] = AnsiColor2ConsoleColor;
                    parentScope.GetParent();
                    object firstDigit = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), exec, new object[] { 1 }, false, true, engine);
                    parentScope = engine.ScriptObjectStackTop().GetParent();
                    AnsiColor2ConsoleColor = (Microsoft.JScript.ScriptFunction)Microsoft.JScript.Convert.ToObject2(((Microsoft.JScript.StackFrame)parentScope).localVars[1], engine);
                    parentScope.GetParent();
                    // A leading 3 sets the foreground color. For "31", the second digit "1"
                    // indexes the table to give "Red", which is coerced to System.ConsoleColor.
                    if (foregroundEquality.EvaluateEquality(firstDigit, "3"))
                    {
                        object thisObject = ((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();
                        parentScope = engine.ScriptObjectStackTop().GetParent();
                        ((Microsoft.JScript.StackFrame)parentScope).localVars[1] = AnsiColor2ConsoleColor;
                        parentScope.GetParent();
                        object foregroundDigit = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), exec, new object[] { 2 }, false, true, engine);
                        parentScope = engine.ScriptObjectStackTop().GetParent();
                        AnsiColor2ConsoleColor = (Microsoft.JScript.ScriptFunction)Microsoft.JScript.Convert.ToObject2(((Microsoft.JScript.StackFrame)parentScope).localVars[1], engine);
                        parentScope.GetParent();
                        System.Console.ForegroundColor = (System.ConsoleColor)Microsoft.JScript.Convert.CoerceT(ContextGrep.LookUpConsoleColorName(thisObject, engine, foregroundDigit), typeof(System.ConsoleColor), false);
                    }
                    else
                    {
                        parentScope = engine.ScriptObjectStackTop().GetParent();
                        ((Microsoft.JScript.StackFrame)parentScope).localVars[1] = AnsiColor2ConsoleColor;
                        parentScope.GetParent();
                        object firstDigitAgain = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), exec, new object[] { 1 }, false, true, engine);
                        parentScope = engine.ScriptObjectStackTop().GetParent();
                        AnsiColor2ConsoleColor = (Microsoft.JScript.ScriptFunction)Microsoft.JScript.Convert.ToObject2(((Microsoft.JScript.StackFrame)parentScope).localVars[1], engine);
                        parentScope.GetParent();
                        // A leading 4 sets the background color the same way; for example, "44"
                        // gives Blue. Any other leading digit, as in "01", changes nothing.
                        if (backgroundEquality.EvaluateEquality(firstDigitAgain, "4"))
                        {
                            object thisObject = ((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();
                            parentScope = engine.ScriptObjectStackTop().GetParent();
                            ((Microsoft.JScript.StackFrame)parentScope).localVars[1] = AnsiColor2ConsoleColor;
                            parentScope.GetParent();
                            object backgroundDigit = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), exec, new object[] { 2 }, false, true, engine);
                            parentScope = engine.ScriptObjectStackTop().GetParent();
                            AnsiColor2ConsoleColor = (Microsoft.JScript.ScriptFunction)Microsoft.JScript.Convert.ToObject2(((Microsoft.JScript.StackFrame)parentScope).localVars[1], engine);
                            parentScope.GetParent();
                            System.Console.BackgroundColor = (System.ConsoleColor)Microsoft.JScript.Convert.CoerceT(ContextGrep.LookUpConsoleColorName(thisObject, engine, backgroundDigit), typeof(System.ConsoleColor), false);
                        }
                    }
                }
            }
        }
        else
        {
            // Plain runs and single leftover characters, including a lone ESC, are written exactly
            // as matched.
            System.Console.Write(match);
        }

        // Leaves the current lookup function in the parent slot before control returns to replace.
        parentScope = engine.ScriptObjectStackTop().GetParent();
        ((Microsoft.JScript.StackFrame)parentScope).localVars[1] = AnsiColor2ConsoleColor;
        parentScope.GetParent();
        return result;
    }

    /// <summary>
    /// Builds a fresh object on every call, mapping the keys "0" to "7" to color names, and indexes
    /// it with strColor because CallValue is passed brackets as true. For example, "5" returns
    /// "Magenta".
    /// </summary>
    [Microsoft.JScript.JSFunction(Microsoft.JScript.JSFunctionAttributeEnum.HasThisObject | Microsoft.JScript.JSFunctionAttributeEnum.IsNested | Microsoft.JScript.JSFunctionAttributeEnum.HasEngine)]
    public static object LookUpConsoleColorName(object @this, Microsoft.JScript.Vsa.VsaEngine engine, object strColor)
    {
        Microsoft.JScript.JSObject colorList = engine.GetOriginalObjectConstructor().ConstructObject();
        colorList.SetMemberValue2("0", "Black");
        colorList.SetMemberValue2("1", "Red");
        colorList.SetMemberValue2("2", "Green");
        colorList.SetMemberValue2("3", "Yellow");
        colorList.SetMemberValue2("4", "Blue");
        colorList.SetMemberValue2("5", "Magenta");
        colorList.SetMemberValue2("6", "Cyan");
        colorList.SetMemberValue2("7", "White");
        object result = Microsoft.JScript.LateBinding.CallValue(((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), colorList, new object[] { strColor }, false, true, engine);
        return result;
    }
}

public class Program
{
    public static void Main(string[] argv)
    {
        // Creates a JScript engine whose global scope references mscorlib and System, so script
        // code can reach types such as Console.
        Microsoft.JScript.GlobalScope global = Microsoft.JScript.Vsa.VsaEngine.CreateEngineAndGetGlobalScope(true,
            new string[] {
                "mscorlib, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089",
                "System, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b77a5c561934e089"
                    });

        ContextGrep m_Global = new ContextGrep(global);
        // ContextGrep stays on top of the engine's scope stack while Run executes and is popped
        // afterwards. The functions above locate their frames through ScriptObjectStackTop, so
        // they depend on this stack.
        global.engine.PushScriptObject(m_Global);

        m_Global.Run();
        global.engine.PopScriptObject();
    }
}
