public partial class ContextGrep : Microsoft.JScript.GlobalScope {
    /// <summary>
    /// Checks and converts the context_from, key1, key2 and context_to fields of option in place,
    /// then handles each argv entry from index 1 onward. "-" reads standard input and passes its
    /// lines to workFunction. Any other entry goes to SearchFilesFunction with fileHandler as the
    /// per-file callback. It returns 2 on an invalid condition or unreadable stdin; otherwise it
    /// returns the result of the last argument handled.
    /// </summary>
    [Microsoft.JScript.JSFunction(Microsoft.JScript.JSFunctionAttributeEnum.HasThisObject | Microsoft.JScript.JSFunctionAttributeEnum.HasStackFrame | Microsoft.JScript.JSFunctionAttributeEnum.HasEngine)]
    public static object Main(object @this, Microsoft.JScript.Vsa.VsaEngine engine, object option, object argv) {
        // These locals mirror the twelve slots of the script stack frame, in the order used by
        // saveLocals and loadLocals.
        object lineOffset = null, numberMap = null;
        double mapCount = 0;
        object index = null, returnValue = null;
        double count = 0;
        object arg = null, filepathText = null, lines = null, err = null;
        // The Relational objects apply JScript's < and > to untyped values such as argv.length, so
        // no C# cast is needed.
        Microsoft.JScript.Relational lessThan = new Microsoft.JScript.Relational((int)Microsoft.JScript.JSToken.LessThan);
        Microsoft.JScript.Relational greaterThan = new Microsoft.JScript.Relational((int)Microsoft.JScript.JSToken.GreaterThan);
        // This is a global \r?\n pattern used on stdin text so that CRLF and LF input both split
        // into lines on "\n".
        Microsoft.JScript.RegExpObject lineBreakPattern = (Microsoft.JScript.RegExpObject)engine.GetOriginalRegExpConstructor().Construct("\\r?\\n", false, true, false);
        // fileHandler runs for each file that SearchFilesFunction finds. If there are several
        // arguments, a wildcard, or subdirectory search, and option.color_path is set, it
        // increments the shared count and prints a coloured "[count] path" header. It then reads
        // the file with FileReadAll, honouring option.unicodefile. It returns 2 on a read failure,
        // and otherwise returns workFunction's result. It reads argv, arg, option and count from
        // this frame.
        Microsoft.JScript.FunctionObject fileHandler = Microsoft.JScript.FunctionExpression.JScriptFunctionExpression(typeof(ContextGrep).TypeHandle, "anonymous 3", nameof(SearchFile), new string[] {
                    "filepath"}, new Microsoft.JScript.JSLocalField[] {
                    new Microsoft.JScript.JSLocalField("filepath", typeof(object).TypeHandle, 0),
                    new Microsoft.JScript.JSLocalField("filepath_text", typeof(object).TypeHandle, 1),
                    new Microsoft.JScript.JSLocalField("Lines", typeof(object).TypeHandle, 2),
                    new Microsoft.JScript.JSLocalField("return value", typeof(object).TypeHandle, 3),
                    new Microsoft.JScript.JSLocalField("Err:1", typeof(object).TypeHandle, 4),
                    new Microsoft.JScript.JSLocalField("argv", typeof(object).TypeHandle, 5),
                    new Microsoft.JScript.JSLocalField("arg", typeof(object).TypeHandle, 6),
                    new Microsoft.JScript.JSLocalField("option", typeof(object).TypeHandle, 7),
                    new Microsoft.JScript.JSLocalField("count", typeof(double).TypeHandle, 8)}, false, false, "function(filepath){\r\n\t\t\t\t\tif((argv.length>2||/\\*|\\?/.test(arg)||option.subdir)&" +
                        "&option.color_path){\r\n\t\t\t\t\t\tcount++\r\n\t\t\t\t\t\tvar filepath_text" +
                        " = \'\\x1b[01;\'+option.color_path+\'m\\r\\n[\'+count+\'] \'+filepath+\'\\x1b[00m\\r" +
                        "\\n\'\r\n\t\t\t\t\t\t@if (@_jscript_version>6)\r\n\t\t\t\t\t\t\tansisys_ConsoleColor(file" +
                        "path_text)\r\n\t\t\t\t\t\t@else\r\n\t\t\t\t\t\t\tWSH.Echo(filepath_text)\r\n\t\t\t\t\t\t@end\r" +
                        "\n\t\t\t\t\t}\r\n\t\t\t\t\ttry{\r\n\t\t\t\t\t\tvar Lines = FileReadAll(filepath,option.uni" +
                        "codefile).replace(/\\r?\\n/g,\'\\n\').split(\'\\n\')\r\n\t\t\t\t\t}\r\n\t\t\t\t\tcatch(Err){" +
                        "\r\n\t\t\t\t\t\tError(\'无法读取文件: \'+filepath)\r\n\t\t\t\t\t\treturn 2\r\n\t\t\t\t\t}\r" +
                        "\n\t\t\t\t\treturn workFunction(Lines,option)\r\n\t\t\t\t}", engine);

        // Script functions called from here read and write the stack frame rather than the C#
        // locals. So every call is wrapped as saveLocals, then the call, then loadLocals. Changes
        // such as fileHandler's count increments therefore come back, and none of the values go
        // stale.
        System.Action saveLocals = delegate {
            object[] frame = ((Microsoft.JScript.StackFrame)engine.ScriptObjectStackTop()).localVars;
            frame[0] = option;
            frame[1] = argv;
            frame[2] = lineOffset;
            frame[3] = numberMap;
            frame[4] = mapCount;
            frame[5] = index;
            frame[6] = returnValue;
            frame[7] = count;
            frame[8] = arg;
            frame[9] = filepathText;
            frame[10] = lines;
            frame[11] = err;
        };
        System.Action loadLocals = delegate {
            object[] frame = ((Microsoft.JScript.StackFrame)engine.ScriptObjectStackTop()).localVars;
            option = frame[0];
            argv = frame[1];
            lineOffset = frame[2];
            numberMap = frame[3];
            // Frame slots hold boxed objects, so the numeric locals are converted back with
            // JScript ToNumber.
            mapCount = Microsoft.JScript.Convert.ToNumber(frame[4]);
            index = frame[5];
            returnValue = frame[6];
            count = Microsoft.JScript.Convert.ToNumber(frame[7]);
            arg = frame[8];
            filepathText = frame[9];
            lines = frame[10];
            err = frame[11];
        };
        // Stores the return value and writes it into the frame before returning, so the frame and
        // the result agree.
        System.Func<object, object> finish = value => {
            returnValue = value;
            saveLocals();
            return returnValue;
        };
        System.Func<object> defaultThis = () => ((Microsoft.JScript.IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();
        // ToObject wraps primitives, so string members such as substr can be looked up late-bound
        // on a plain string value.
        System.Func<object, string, object> getMember = (target, name) => {
            Microsoft.JScript.LateBinding binding = new Microsoft.JScript.LateBinding(name);
            binding.obj = Microsoft.JScript.Convert.ToObject(target, engine);
            return binding.GetNonMissingValue();
        };
        System.Action<object, string, object> setMember = (target, name, value) => {
            Microsoft.JScript.LateBinding binding = new Microsoft.JScript.LateBinding(name);
            binding.obj = Microsoft.JScript.Convert.ToObject(target, engine);
            binding.SetValue(value);
        };
        System.Func<object, string, object[], object> callMember = (target, name, arguments) => {
            Microsoft.JScript.LateBinding binding = new Microsoft.JScript.LateBinding(name);
            binding.obj = Microsoft.JScript.Convert.ToObject(target, engine);
            return binding.Call(arguments, false, false, engine);
        };
        System.Action<string> reportError = message => {
            saveLocals();
            Error(defaultThis(), engine, message);
            loadLocals();
        };
        // Passes the named option's text to String2NumberMap with 1 as the extra argument. A falsy
        // result means the text was not read as a line-number map.
        System.Func<string, object> toNumberMap = name => {
            saveLocals();
            object result = String2NumberMap(defaultThis(), engine, getMember(option, name), 1);
            loadLocals();
            return result;
        };
        // Builds the pattern from the named option together with option.regexp and
        // option.ignorecase.
        System.Func<string, object> toRegExp = name => {
            saveLocals();
            object thisObject = defaultThis();
            object pattern = getMember(option, name);
            object useRegExp = getMember(option, "regexp");
            object result = String2RegExp(thisObject, engine, pattern, useRegExp, getMember(option, "ignorecase"));
            loadLocals();
            return result;
        };
        // "+3" gives 3 and "+x" gives NaN. A value whose first character is not "+" gives null
        // without parsing.
        System.Func<string, object> parsePlusNumber = name => {
            saveLocals();
            object sign = callMember(getMember(option, name), "substr", new object[] { 0, 1 });
            loadLocals();
            if (!Microsoft.JScript.Equality.JScriptEquals(sign, "+")) {
                return null;
            }
            saveLocals();
            object digits = callMember(getMember(option, name), "substr", new object[] { 1 });
            loadLocals();
            return Microsoft.JScript.GlobalObject.parseInt(Microsoft.JScript.Convert.ToString(digits, true), Microsoft.JScript.Missing.Value);
        };
        System.Func<object, bool> isNotNumber = value => {
            saveLocals();
            bool result = Microsoft.JScript.GlobalObject.isNaN(value);
            loadLocals();
            return result;
        };
        // A "+N" value becomes the number N, meaning a line offset. Anything else is replaced by
        // the RegExp from toRegExp. lineOffset is left holding the parsed value.
        System.Action<string> setOffsetOrRegExp = name => {
            lineOffset = parsePlusNumber(name);
            bool notNumber = isNotNumber(lineOffset);
            setMember(option, name, notNumber ? toRegExp(name) : lineOffset);
        };
        // Non-string values are left as given and accepted. A string that parses as a number map
        // is accepted only if its map has at most one key and its range list is empty; the option
        // then stays a string. Other strings go through setOffsetOrRegExp. It returns false only
        // after reporting an error.
        System.Func<string, bool> prepareContextOption = name => {
            if (Microsoft.JScript.Typeof.JScriptTypeof(getMember(option, name)) != "string") {
                return true;
            }
            numberMap = toNumberMap(name);
            if (Microsoft.JScript.Convert.ToBoolean(numberMap, true)) {
                mapCount = 0;
                index = null;
                // This loop only counts the enumerable keys of numberMap.map. index ends on the
                // last key, but is not read again before the argument loop resets it.
                System.Collections.IEnumerator keys = Microsoft.JScript.ForIn.JScriptGetEnumerator(Microsoft.JScript.Convert.ToForInObject(getMember(numberMap, "map"), engine));
                while (keys.MoveNext()) {
                    index = keys.Current;
                    mapCount += 1;
                }
                if (mapCount > 1 || Microsoft.JScript.Convert.ToBoolean(getMember(getMember(numberMap, "range"), "length"), true)) {
                    reportError("上文条件不支持指定行号区间");
                    return false;
                }
            }
            else {
                setOffsetOrRegExp(name);
            }
            return true;
        };

        // Because of short-circuiting, context_to is not checked once context_from fails. Either
        // failure ends Main with 2.
        if (!prepareContextOption("context_from") || !prepareContextOption("context_to")) {
            return finish(2);
        }

        // key1 rejects "+N", because a successful parse means parsePlusNumber did not return NaN.
        // A number-map string is kept as text; any other string becomes a RegExp.
        if (Microsoft.JScript.Typeof.JScriptTypeof(getMember(option, "key1")) == "string") {
            lineOffset = parsePlusNumber("key1");
            if (!isNotNumber(lineOffset)) {
                reportError("key1 部分不支持 +N 格式的参数，字符串请写为 \'+N\'");
                return finish(2);
            }
            if (!Microsoft.JScript.Convert.ToBoolean(toNumberMap("key1"), true)) {
                setMember(option, "key1", toRegExp("key1"));
            }
        }

        // Unlike the context options, key2 may hold a number map with any number of entries or
        // ranges, and it may also become a +N offset.
        if (Microsoft.JScript.Typeof.JScriptTypeof(getMember(option, "key2")) == "string") {
            if (!Microsoft.JScript.Convert.ToBoolean(toNumberMap("key2"), true)) {
                setOffsetOrRegExp("key2");
            }
        }

        // JScript loose equality with null also matches undefined. So any condition left unset or
        // cleared by the conversions above stops the search.
        if (Microsoft.JScript.Equality.JScriptEquals(getMember(option, "context_from"), null)
                    || Microsoft.JScript.Equality.JScriptEquals(getMember(option, "key1"), null)
                    || Microsoft.JScript.Equality.JScriptEquals(getMember(option, "key2"), null)
                    || Microsoft.JScript.Equality.JScriptEquals(getMember(option, "context_to"), null)) {
            reportError("未指定有效的匹配条件，使用 --help 开关可查看帮助");
            return finish(2);
        }

        // count numbers the coloured headers across stdin and every file, because fileHandler
        // increments the same slot. The argument loop starts at 1, so argv entry 0 is never used
        // as a path.
        count = 0;
        index = 1;
        // argv.length is read again on every pass. index stays an object and is converted to a
        // number each time it is incremented.
        for (; lessThan.EvaluateRelational(index, getMember(argv, "length")) < 0; index = Microsoft.JScript.Convert.ToNumber(index) + 1) {
            saveLocals();
            object argument = Microsoft.JScript.LateBinding.CallValue(defaultThis(), argv, new object[] {
                        index}, false, true, engine);
            loadLocals();
            arg = argument;
            if (Microsoft.JScript.Equality.JScriptEquals(arg, "-")) {
                // The stdin header depends only on argv.length being greater than 2 and color_path
                // being set; wildcard and subdir play no part here.
                if (greaterThan.EvaluateRelational(getMember(argv, "length"), 2) > 0
                            && Microsoft.JScript.Convert.ToBoolean(getMember(option, "color_path"), true)) {
                    count += 1;
                    // ESC[01;<color_path>m turns on bold with the given colour and ESC[00m resets
                    // it. With count 2, for example, the header line reads "[2] <stdin>".
                    filepathText = "\u001B[01;" + Microsoft.JScript.Convert.ToString(getMember(option, "color_path"), true) + "m\r\n[" + Microsoft.JScript.Convert.ToString(count) + "] <stdin>\u001B[00m\r\n";
                    saveLocals();
                    Microsoft.JScript.LateBinding.CallValue(defaultThis(), AnsiConsoleColorFunction, new object[] {
                                filepathText}, false, false, engine);
                    loadLocals();
                }
                try {
                    // When stdin is empty it is skipped without calling workFunction, and
                    // returnValue keeps the previous argument's result.
                    if (Microsoft.JScript.Convert.ToBoolean(getMember(getMember(ScriptHost, "StdIn"), "AtEndOfStream"), true)) {
                        continue;
                    }
                    saveLocals();
                    // For example, "a\r\nb\n" normalises to "a\nb\n" and splits into "a", "b" and
                    // a final empty string.
                    object content = callMember(getMember(ScriptHost, "StdIn"), "ReadAll", new object[0]);
                    object normalized = callMember(content, "replace", new object[] {
                                lineBreakPattern,
                                "\n"});
                    object splitLines = callMember(normalized, "split", new object[] {
                                "\n"});
                    loadLocals();
                    lines = splitLines;
                }
                catch (System.Exception exception) {
                    // The exception value is captured but not shown. Returning here leaves any
                    // remaining arguments unprocessed.
                    err = Microsoft.JScript.Try.JScriptExceptionValue(exception, engine);
                    reportError("无法读取文件: <stdin>");
                    return finish(2);
                }
                saveLocals();
                // Each argument overwrites returnValue, so only the last argument's result reaches
                // the caller.
                object workResult = workFunction(defaultThis(), engine, lines, option);
                loadLocals();
                returnValue = workResult;
            }
            else {
                saveLocals();
                // Passes the path pattern, the subdir flag and a Closure over fileHandler. The
                // closure lets each per-file call reach this frame's argv, option and count.
                object[] listArguments = new object[] {
                            arg,
                            getMember(option, "subdir"),
                            new Microsoft.JScript.Closure(fileHandler)};
                object listResult = Microsoft.JScript.LateBinding.CallValue(defaultThis(), SearchFilesFunction, listArguments, false, false, engine);
                loadLocals();
                returnValue = listResult;
            }
        }
        // If argv has only one entry, the loop body never runs and returnValue is still its
        // initial null.
        return finish(returnValue);
    }
}
