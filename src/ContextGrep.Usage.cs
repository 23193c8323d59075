/*
 * Turns color option values into ANSI SGR parameter strings, writes error lines to the host's
 * standard error stream, prints the help text, and supplies a nested helper that pushes a
 * dash-prefixed character onto an array owned by its enclosing function. Each routine works
 * through the JScript engine passed in, reaching script objects with late-bound member calls.
 * ColorCode2AnsiColor calls itself for each half of a "background,foreground" value and falls back
 * to ColorNameToAnsiCode for a single name. Usage sends its optional message through Error before
 * echoing the help.
 */
using Microsoft.JScript;
using Microsoft.JScript.Vsa;

public partial class ContextGrep : GlobalScope
{
    /// <summary>
    /// Runs as a nested closure, so slot 4 of its enclosing function's locals must hold something
    /// with a push method; passing "c" appends "-c" to it.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.IsNested | JSFunctionAttributeEnum.HasEngine)]
    public static void AppendDash(object @this, VsaEngine engine, object character)
    {
        // The top of the scope stack is this call's own activation, and its parent is the
        // enclosing function's frame, which is why the cast to StackFrame is expected to hold.
        ScriptObject parentScope = engine.ScriptObjectStackTop().GetParent();
        object arr = ((StackFrame) parentScope).localVars[4];
        parentScope.GetParent();
        LateBinding push = new LateBinding("push");
        push.obj = Convert.ToObject(arr, engine);
        push.Call(new object[] {"-" + Convert.ToString(character, true)}, false, false, engine);
        // The frame is fetched again and slot 4 is written back, so the enclosing function sees
        // the same array after the push.
        parentScope = engine.ScriptObjectStackTop().GetParent();
        ((StackFrame) parentScope).localVars[4] = arr;
        parentScope.GetParent();
    }

    /// <summary>
    /// Converts a value such as "red" or "blue,white" into the parameter part of an ANSI escape
    /// sequence; a value that fails the pattern gives undefined, and an unknown name inside a pair
    /// gives null.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object ColorCode2AnsiColor(object @this, VsaEngine engine, object strColor)
    {
        object result;
        // ColorPattern is static state that is built on the first call and reused afterwards,
        // including by the recursive calls below; it accepts one word, optionally followed by a
        // comma and a second word.
        if (ColorPattern == null)
        {
            ColorPattern = (RegExpObject) engine.GetOriginalRegExpConstructor().Construct("^(\\w+)(?:,(\\w+))?$", false, false, false);
        }
        // getAnsiCode is declared over ColorNameToAnsiCode, and its source lowers the name's case
        // and maps the eight color names to the codes 30 to 37, with undefined for any other name.
        ScriptFunction getAnsiCode = FunctionDeclaration.JScriptFunctionDeclaration(
            typeof(ContextGrep).TypeHandle, "getAnsiCode", nameof(ColorNameToAnsiCode), new string[] {"strColor"}, new JSLocalField[] {new JSLocalField("strColor", typeof(object).TypeHandle, 0), new JSLocalField("return value", typeof(string).TypeHandle, 1)}, false, false, "function getAnsiCode(strColor){\r\n\t\tswitch(strColor.toLowerCase()){\r\n\t\t\tcase 'black':\treturn '30'\r\n\t\t\tcase 'red':\treturn '31'\r\n\t\t\tcase 'green':\treturn '32'\r\n\t\t\tcase 'yellow':\treturn '33'\r\n\t\t\tcase 'blue':\treturn '34'\r\n\t\t\tcase 'magenta':\treturn '35'\r\n\t\t\tcase 'cyan':\treturn '36'\r\n\t\t\tcase 'white':\treturn '37'\r\n\t\t}\r\n\t}", null, engine);
        LateBinding matchBinding = new LateBinding("match");
        matchBinding.obj = Convert.ToObject(strColor, engine);
        // Yields null when the value is not one or two comma-separated word runs; for example,
        // "blue white" fails because of the space.
        object match = matchBinding.Call(new object[] {ColorPattern}, false, false, engine);
        if (!Convert.ToBoolean(match, true))
        {
            result = Empty.Value;
        }
        else
        {
            // The first word is taken as the background, with index 3 read instead when index 1 is
            // falsy.
            object background = (!Convert.ToBoolean(LateBinding.CallValue(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), match, new object[] {1}, false, true, engine), true) ? LateBinding.CallValue(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), match, new object[] {3}, false, true, engine) : LateBinding.CallValue(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), match, new object[] {1}, false, true, engine));
            // The second word is the foreground, read from index 2 or else index 4; for a lone
            // name such as "red" it stays empty, so the single-name branch runs.
            object foreground = (!Convert.ToBoolean(LateBinding.CallValue(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), match, new object[] {2}, false, true, engine), true) ? LateBinding.CallValue(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), match, new object[] {4}, false, true, engine) : LateBinding.CallValue(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), match, new object[] {2}, false, true, engine));
            if (Convert.ToBoolean(foreground, true))
            {
                // Each half of a pair is resolved by recursing with a single name, which ends in
                // the name lookup.
                object foregroundCode = ColorCode2AnsiColor(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), engine, foreground);
                object backgroundCode = ColorCode2AnsiColor(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), engine, background);
                if (Convert.ToBoolean(foregroundCode, true) && Convert.ToBoolean(backgroundCode, true))
                {
                    LateBinding foregroundSubstr = new LateBinding("substr");
                    LateBinding backgroundSubstr = new LateBinding("substr");
                    // For "blue,white", "white" gives "37" and "blue" gives "34", and substr(1)
                    // drops the leading 3 of each; the parts then join as "3"+"7"+";"+"4"+"4" into
                    // "37;44", which is white text on a blue background.
                    string[] parts = new string[5];
                    parts[0] = "3";
                    foregroundSubstr.obj = Convert.ToObject(foregroundCode, engine);
                    parts[1] = Convert.ToString(foregroundSubstr.Call(new object[] {1}, false, false, engine), true);
                    parts[2] = ";";
                    parts[3] = "4";
                    backgroundSubstr.obj = Convert.ToObject(backgroundCode, engine);
                    parts[4] = Convert.ToString(backgroundSubstr.Call(new object[] {1}, false, false, engine), true);
                    result = string.Concat(parts);
                }
                else
                {
                    result = null;
                }
            }
            else
            {
                // A single name goes straight to the lookup, so "Red" yields "31" because the
                // lookup lowers its case.
                result = ColorNameToAnsiCode(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), engine, strColor);
            }
        }
        return result;
    }

    /// <summary>
    /// Writes strErr as one line to the StdErr stream read from ScriptHost, which keeps errors
    /// apart from the help that Usage sends through Echo.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static void Error(object @this, VsaEngine engine, object strErr)
    {
        LateBinding stdErrBinding = new LateBinding("StdErr");
        LateBinding writeLineBinding = new LateBinding("WriteLine");
        stdErrBinding.obj = Convert.ToObject(ScriptHost, engine);
        writeLineBinding.obj = Convert.ToObject(stdErrBinding.GetNonMissingValue(), engine);
        writeLineBinding.Call(new object[] {strErr}, false, false, engine);
    }

    /// <summary>
    /// When strErr is truthy, it is written to standard error first, followed by an empty line, so
    /// an empty or missing message prints only the help.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static void Usage(object @this, VsaEngine engine, object strErr)
    {
        LateBinding echoBinding = new LateBinding("Echo");
        if (Convert.ToBoolean(strErr, true))
        {
            Error(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), engine, strErr);
            Error(((IActivationObject) engine.ScriptObjectStackTop()).GetDefaultThisObject(), engine, "");
        }
        echoBinding.obj = Convert.ToObject(ScriptHost, engine);
        // The help begins with Context_version and a blank line, and Context is inserted wherever
        // the program name appears in the synopsis and the examples.
        echoBinding.Call(new object[] {Convert.ToString(Context_version, true) +
                                "\r\n\r\n" + Convert.ToString(Context, true) +
                                " [options] [-f context_from] key [-k key2] [-t context_to] file ...\r\noptions:\r\n    -c, --strictly-context\r\n                        严格的上下文，启用此项后必须完整匹配上下文时才能输出\r\n    -o, --overlap       允许下一次匹配的上下文与本次交叉\r\n    -g, --global        全局匹配，不使用此项时只显示第一个匹配结果\r\n    -e, --regexp        启用正则，把 /Pattern/Mode 格式的参数理解为正则表达式\r\n                        例如 /(www|bbs).forum.example/ig\r\n    -u, --unicodefile   从文件获取输入时，用 Unicode 编码读取内容\r\n        --unicodefile-auto     用 Unicode 编码读取失败时再尝试以 ANSI 编码读取\r\n    -r, --repeat-option-key1   连续多行符合 key 条件时，计入同一个选区\r\n        --repeat-option-key2   连续多行符合 key2 条件时，计入同一个选区\r\n\r\n    -h, --help          显示这个帮助\r\n    --version           显示版本\r\n\r\n    -n, --number        打印行号\r\n    --color[=attr]      彩色输出 key 匹配结果和附加信息，全局颜色开关\r\n    --color-key[=attr]  设置 key 匹配结果高亮颜色\r\n    --color-info[=attr] 设置前缀信息高亮颜色\r\n    --color-path[=attr] 设置源路径高亮颜色，来源唯一时不显示路径\r\n\r\n                        attr 可设置颜色信息，允许以下值：\r\n                          Black  = 黑色        Blue    = 蓝色\r\n                          Red    = 红色        Magenta = 淡紫色\r\n                          Green  = 绿色        Cyan    = 青色\r\n                          Yellow =黄色         White     = 白色\r\n                        可以写成 =背景色,前景色，也可以写成 =前景色\r\n                        例如 --color=blue,white，设置高亮颜色为 前白后蓝\r\n\r\n    --                  不再解析后续参数\r\n\r\ninput:\r\n    file                允许指定多个文件，支持通配符\r\n    -                   从 stdin 获取输入\r\n\r\ntragets:\r\n    -f value, --context-from=value  限定上文范围（默认1），必须指定 value\r\n    -t value, --context-to=value    限定下文范围（默认1），必须指定 value\r\n    -k value, --key2=value          选区末端匹配条件（默认关），必须指定 value\r\n\r\nvalues:\r\n    context_from        上文范围匹配条件\r\n    context_to          下文范围匹配条件\r\n    key2                选区末端匹配条件\r\n\r\n    此部分参数会根据传入值作出不同理解：\r\n       全数字       - 第 N 行\r\n       -数字        - 倒数第 N 行\r\n       +数字        - 对应匹配范围前或后第 N 行，参数为 key 时不可用\r\n       数字,数字    - 从某行和某行，仅当参数为 key 或 key2 时可用\r\n       数字-数字    - 从某行到某行，仅当参数为 key 或 key2 时可用\r\n       '字符串'     - 字符串，字符串匹配时建议加上单引号\r\n       /字符串/模式 - 正则表达式，仅当启用正则表达式时可用\r\n       其他         - 字符串\r\n\r\n    由于宿主特性，参数中的双引号不会保留\r\n    如需使用，建议启用 -e 后在正则表达式中用 \\x22 表达\r\n\r\n    单引号不具参数分组和转义效果，仅用于确定字符串参数\r\n\r\n    option 部分的短开关可以合并，例如 -e -o 可简写为 -eo\r\n\r\nexamples:\r\n    " +
                                Convert.ToString(Context, true) +
                                " -i \'test\' a.txt\r\n    在 a.txt 中查找包含 test 的行，不分大小写，并打印上下行\r\n\r\n    dir | " +
                                Convert.ToString(Context, true) +
                                " -g 2,14-16\r\n    在 dir 的输出中查找包含第 2 行和第 14 到 16 行，并打印上下行\r\n\r\n    " +
                                Convert.ToString(Context, true) +
                                " -e -f+3 \"/^start$/\" -k \"/^end$/\" -t \'to\' a.txt\r\n    查找从 start 到 end 的行，并打印其前三行和 end 之后直到包含 to 的行\r\n\r\n    " +
                                Convert.ToString(Context, true) +
                                " --color-path=yellow /forum/i *.txt\r\n    查找当前路径下所有 txt 中包含 forum 的行，并以黄色高亮文件名\r\n" +
                                "\r\n    " + Convert.ToString(Context, true) + " --help\r\n    显示这个帮助\r\n"}, false, false, engine);
    }
}
