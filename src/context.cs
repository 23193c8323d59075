/*
 * Implements the search side of a grep-like tool on the JScript runtime, plus the test that
 * decides whether a line matches a key. searchFiles turns a folder path or a wildcard path into a
 * folder and an anchored regular expression. It then starts ScanFolder, which walks folders
 * through Scripting.FileSystemObject and calls a callback for each file whose name matches.
 * SearchFile is such a callback: it prints an optional header, reads the file into lines and hands
 * them to workFunction. The RegExp objects are built once and kept in static fields. searchFiles
 * and ScanFolder also share state through stack-frame slots that SaveLocals fills by position, so
 * ScanFolder's slot 9 must stay searchFiles_regexp.
 */
using Microsoft.JScript;
using Microsoft.JScript.Vsa;
using Convert = Microsoft.JScript.Convert;

public partial class ContextGrep : GlobalScope {

    /// <summary>
    /// Which test applies depends on obj, checked in this order: a RegExp, then any value that
    /// isNaN treats as a number, then an object with map and range members.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object TestLine(object thisObject, VsaEngine engine, object strLine, object i, object obj) {
        object result;

        if(Instanceof.JScriptInstanceof(obj, GlobalObject.RegExp)){
            // obj.test runs on the line text, not its number; a match yields i, a miss yields
            // null.
            result = (Convert.ToBoolean(new LateBinding("test", Convert.ToObject(obj, engine)).Call(new object[]{strLine}, false, false, engine), true))?
                i: null;
        } else
        if(!GlobalObject.isNaN(obj)){
            // key: number key
            result = (new Equality((int)JSToken.Equal).EvaluateEquality(i, obj))? i: null;
        } else {
            // The in operator tests property names, so map serves as a set of accepted keys; for
            // example map {"5":1} accepts i=5.
            if(In.JScriptIn(i, new LateBinding("map", Convert.ToObject(obj, engine)).GetNonMissingValue())){
                // key: particular key
                result = i;
            } else {
                // key: range between min and max
                result = Empty.Value;
                // If no range contains i, the result stays undefined rather than null.
                Relational lessThan = new Relational((int)JSToken.LessThan);
                Relational greaterThanOrEqual = new Relational((int)JSToken.GreaterThanEqual);
                Relational lessThanOrEqual = new Relational((int)JSToken.LessThanEqual);
                // obj.range.length is read again on each pass, and d walks the indices 0 to
                // length-1.
                for(double d = 0; lessThan.EvaluateRelational(d, new LateBinding("length", Convert.ToObject(new LateBinding("range", Convert.ToObject(obj, engine)).GetNonMissingValue(), engine)).GetNonMissingValue()) < 0; d++){
                    object minEntry = new LateBinding("range", Convert.ToObject(obj, engine)).Call(new object[]{d}, false, true, engine);
                    if(greaterThanOrEqual.EvaluateRelational(i, new LateBinding("min", Convert.ToObject(minEntry, engine)).GetNonMissingValue()) >= 0){
                        object maxEntry = new LateBinding("range", Convert.ToObject(obj, engine)).Call(new object[]{d}, false, true, engine);
                        if(lessThanOrEqual.EvaluateRelational(i, new LateBinding("max", Convert.ToObject(maxEntry, engine)).GetNonMissingValue()) <= 0){
                            object foundEntry = new LateBinding("range", Convert.ToObject(obj, engine)).Call(new object[]{d}, false, true, engine);
                            // The result is the range's max, not i: with range [{min:3,max:7}],
                            // i=5 gives 7, while i=8 leaves undefined. The break makes the first
                            // matching range win.
                            result = new LateBinding("max", Convert.ToObject(foundEntry, engine)).GetNonMissingValue();
                            break;
                        }
                    }
                }
            }
        }

        return result;
    }/* TestLine */

    /// <summary>
    /// strPath is either an existing folder, where every file matches, or a path ending in a
    /// wildcard file name; the result is ScanFolder's flag.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasStackFrame | JSFunctionAttributeEnum.HasEngine)]
    public static object searchFiles(object thisObject, VsaEngine engine, object strPath, object bSubFolder, object funcCallBack) {
        // These locals mirror the JScript function's variables; SaveLocals copies them into the
        // frame in exactly this order.
        object fso = null, p = null, result = null, filePatternSource = null, parts = null;
        RegExpObject reg = null;

        // Each pattern is built on the first call and reused from its static field afterwards.
        if(MatchAllPattern == null){
            MatchAllPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct(".*", false, false, false);
        }
        if(PathPrefixPattern == null){
            // Matches everything up to and including the last slash or backslash, so replacing it
            // with "" leaves only the file name.
            PathPrefixPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("^.*[\\\\\\/]", false, false, false);
        }
        if(WildcardCharacterPattern == null){
            // The global flag makes replace visit every character; * and ? are tried before the
            // catch-all ".".
            WildcardCharacterPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("\\*|\\?|.", false, true, false);
        }
        // Wraps EscapeWildcard as a JScript function object so that replace can call it once per
        // character.
        FunctionObject escapeWildcard = FunctionExpression.JScriptFunctionExpression(typeof(ContextGrep).TypeHandle, "anonymous 4", nameof(EscapeWildcard), new string[]{"c"}, new JSLocalField[]{new JSLocalField("c", typeof(object).TypeHandle, 0), new JSLocalField("return value", typeof(object).TypeHandle, 1)}, false, false, "function(c){\r\n\t\t\t\t\t\tswitch(c){\r\n\t\t\t\t\t\t\tcase '*':return '.*'\r\n\t\t\t\t\t\t\tcase '?':return '.'\r\n\t\t\t\t\t\t}\r\n\t\t\t\t\t\treturn c.replace(/\\W/,'\\\\$&')\r\n\t\t\t\t\t}", engine);
        if(PathSeparatorPattern == null){
            // A run of separators counts as one split point, so "a//b" splits into ["a","b"].
            PathSeparatorPattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("[\\\\\\/]+", false, false, false);
        }
        // The recursive scanner backed by ScanFolder; its declared locals describe the JScript
        // function's own variables.
        ScriptFunction searchFiles_regexp = FunctionDeclaration.JScriptFunctionDeclaration(typeof(ContextGrep).TypeHandle, "searchFiles_regexp", nameof(ScanFolder), new string[]{"folderPath", "filePattern", "funcCallBack", "bSubFolder"}, new JSLocalField[]{new JSLocalField("folderPath", typeof(object).TypeHandle, 0), new JSLocalField("filePattern", typeof(object).TypeHandle, 1), new JSLocalField("funcCallBack", typeof(object).TypeHandle, 2), new JSLocalField("bSubFolder", typeof(object).TypeHandle, 3), new JSLocalField("fso", typeof(object).TypeHandle, 4), new JSLocalField("f", typeof(object).TypeHandle, 5), new JSLocalField("fc", typeof(EnumeratorObject).TypeHandle, 6), new JSLocalField("flag", typeof(object).TypeHandle, 7), new JSLocalField("fk", typeof(EnumeratorObject).TypeHandle, 8), new JSLocalField("return value", typeof(object).TypeHandle, 9), new JSLocalField("searchFiles_regexp", typeof(ScriptFunction).TypeHandle, 10)}, false, false, "function searchFiles_regexp(folderPath,filePattern,funcCallBack,bSubFolder){\r\n\t\tvar fso = new ActiveXObject(\"Scripting.FileSystemObject\")\r\n\r\n\t\tvar f = fso.GetFolder(folderPath)\r\n\r\n\t\tvar fc = new Enumerator(f.files)\r\n\t\tvar flag = false\r\n\r\n\t\tfor (; !fc.atEnd(); fc.moveNext()){\r\n\t\t\tif(filePattern.test(fc.item().name))flag = funcCallBack(fc.item())\r\n\t\t}\r\n\r\n\t\tif(bSubFolder){\r\n\t\t\tvar fk = new Enumerator(f.SubFolders)\r\n\t\t\tfor (; !fk.atEnd(); fk.moveNext()){\r\n\t\t\t\tflag |= searchFiles_regexp(fk.item(),filePattern,funcCallBack,bSubFolder)\r\n\t\t\t}\r\n\t\t}\r\n\r\n\t\treturn flag\r\n\t}", null, engine);
        // SaveLocals runs after each change so the frame slots stay current; ScanFolder reads
        // searchFiles_regexp back from slot 9.
        SaveLocals(engine, strPath, bSubFolder, funcCallBack, fso, p, reg, result, filePatternSource, parts, searchFiles_regexp);

        fso = GlobalObject.ActiveXObject.CreateInstance(new object[]{"Scripting.FileSystemObject"});
        SaveLocals(engine, strPath, bSubFolder, funcCallBack, fso, p, reg, result, filePatternSource, parts, searchFiles_regexp);

        // A file path or a wildcard path is not a folder, so it falls to the else branch.
        if(Convert.ToBoolean(new LateBinding("FolderExists", Convert.ToObject(fso, engine)).Call(new object[]{strPath}, false, false, engine), true)){
            p = strPath;
            reg = MatchAllPattern;

            SaveLocals(engine, strPath, bSubFolder, funcCallBack, fso, p, reg, result, filePatternSource, parts, searchFiles_regexp);
            result = LateBinding.CallValue(((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), searchFiles_regexp, new object[]{p, reg, funcCallBack, bSubFolder}, false, false, engine);
        } else {
            // fil is the last path component; for example "src\*.cs" gives "*.cs".
            object fil = new LateBinding("replace", Convert.ToObject(strPath, engine)).Call(new object[]{PathPrefixPattern, ""}, false, false, engine);

            // convert the wildcard file name pattern to a regular expression
            filePatternSource = new LateBinding("replace", Convert.ToObject(fil, engine)).Call(new object[]{WildcardCharacterPattern, new Closure(escapeWildcard)}, false, false, engine);

            // For "src\*.cs", parts is ["src","*.cs"].
            parts = new LateBinding("split", Convert.ToObject(strPath, engine)).Call(new object[]{PathSeparatorPattern}, false, false, engine);
            object partsObject = Convert.ToObject(parts, engine);
            object lastIndex = new NumericBinary((int)JSToken.Minus).EvaluateNumericBinary(new LateBinding("length", Convert.ToObject(parts, engine)).GetNonMissingValue(), 1);
            // splice(0, length-1) returns the removed leading parts, which are all but the file
            // name, here ["src"]. A bare "*.txt" gives [] and so an empty folder string.
            object folders = new LateBinding("splice", partsObject).Call(new object[]{0, lastIndex}, false, false, engine);
            // Folder names are rejoined with backslashes, so forward slashes in the input become
            // backslashes.
            p = new LateBinding("join", Convert.ToObject(folders, engine)).Call(new object[]{"\\"}, false, false, engine);

            // The pattern is anchored and case-insensitive: "*.cs" becomes /^.*\.cs$/i, which
            // matches "Main.CS" but not "a.cs.bak".
            reg = GlobalObject.RegExp.CreateInstance(new object[]{"^" + Convert.ToString(filePatternSource, true) + "$", "i"});
            // An empty folder string is falsy and becomes ".", the current folder.
            p = (Convert.ToBoolean(p, true))? p: ".";

            SaveLocals(engine, strPath, bSubFolder, funcCallBack, fso, p, reg, result, filePatternSource, parts, searchFiles_regexp);
            result = LateBinding.CallValue(((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject(), searchFiles_regexp, new object[]{p, reg, funcCallBack, bSubFolder}, false, false, engine);
        }
        SaveLocals(engine, strPath, bSubFolder, funcCallBack, fso, p, reg, result, filePatternSource, parts, searchFiles_regexp);
        return result;
    }/* searchFiles */

    /// <summary>
    /// Writes the values into the top frame's localVars from slot 0 in argument order, so the
    /// caller's argument order fixes the slot indices that other methods read. The frame needs at
    /// least values.Length slots.
    /// </summary>
    private static void SaveLocals(VsaEngine engine, params object[] values) {
        object[] localVars = ((StackFrame)engine.ScriptObjectStackTop()).localVars;
        for(int k = 0; k < values.Length; k++){
            localVars[k] = values[k];
        }
    }

    // translates one wildcard character into its regular expression form.
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.IsNested | JSFunctionAttributeEnum.HasEngine)]
    public static object EscapeWildcard(object thisObject, VsaEngine engine, object character) {
        // The pattern has no global flag, so replace escapes only the first non-word character;
        // each call receives a single character, so that is enough.
        if(RegexEscapePattern == null){
            RegexEscapePattern = (RegExpObject)engine.GetOriginalRegExpConstructor().Construct("\\W", false, false, false);
        }

        // Strict equality, so only the exact one-character strings "*" and "?" are translated.
        if(StrictEquality.JScriptStrictEquals(character, "*")){
            return ".*";
        } else if(StrictEquality.JScriptStrictEquals(character, "?")){
            return ".";
        } else {
            // "\\$&" puts a backslash before the matched character: "." gives "\.", while "a" is
            // returned unchanged.
            return new LateBinding("replace", Convert.ToObject(character, engine)).Call(new object[]{RegexEscapePattern, "\\$&"}, false, false, engine);
        }
    }/* EscapeWildcard */

    /// <summary>
    /// Looks up the named member, such as atEnd, moveNext or item, and calls it with no arguments
    /// and the enumerator as this.
    /// </summary>
    private static object CallEnumeratorMember(EnumeratorObject enumerator, string name, VsaEngine engine) {
        return LateBinding.CallValue(enumerator, new LateBinding(name, enumerator).GetNonMissingValue(), new object[0], false, false, engine);
    }

    /// <summary>
    /// Scans one folder's files and then, when bSubFolder is truthy, recurses into each subfolder
    /// through searchFiles_regexp; it returns the combined flag.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.IsNested | JSFunctionAttributeEnum.HasEngine)]
    public static object ScanFolder(object thisObject, VsaEngine engine, object folderPath, object filePattern, object funcCallBack, object bSubFolder) {
        // The parent is the frame that SaveLocals filled, whose slot 9 holds searchFiles_regexp.
        StackFrame parentFrame = (StackFrame)engine.ScriptObjectStackTop().GetParent();
        object fso, fold;
        EnumeratorObject fc, fk;
        object flag;
        ScriptFunction searchFiles_regexp = (ScriptFunction)Convert.ToObject2(parentFrame.localVars[9], engine);

        fso = GlobalObject.ActiveXObject.CreateInstance(new object[]{"Scripting.FileSystemObject"});
        fold = new LateBinding("GetFolder", Convert.ToObject(fso, engine)).Call(new object[]{folderPath}, false, false, engine);

        fc = GlobalObject.Enumerator.CreateInstance(new object[]{
            new LateBinding("files", Convert.ToObject(fold, engine)).GetNonMissingValue()
        });
        // flag stays false when no file matches and no subfolder is scanned.
        flag = false;

        for(; !Convert.ToBoolean(CallEnumeratorMember(fc, "atEnd", engine), true); CallEnumeratorMember(fc, "moveNext", engine)){
            // The pattern is tested against the file's name only, not its full path.
            LateBinding test = new LateBinding("test", Convert.ToObject(filePattern, engine));
            object fileName = new LateBinding("name", Convert.ToObject(CallEnumeratorMember(fc, "item", engine), engine)).GetNonMissingValue();
            if(Convert.ToBoolean(test.Call(new object[]{fileName}, false, false, engine), true)){
                // Slot 9 is written before the callback and read again after it, so the local and
                // the shared slot agree across whatever the callback runs.
                parentFrame.localVars[9] = searchFiles_regexp;
                object defaultThis = ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();
                object callbackResult = LateBinding.CallValue(defaultThis, funcCallBack, new object[]{CallEnumeratorMember(fc, "item", engine)}, false, false, engine);
                searchFiles_regexp = (ScriptFunction)Convert.ToObject2(parentFrame.localVars[9], engine);
                // Each matching file overwrites flag, so only the last callback result from this
                // folder's own files survives.
                flag = callbackResult;
            }
        }
        if(Convert.ToBoolean(bSubFolder, true)){
            fk = GlobalObject.Enumerator.CreateInstance(new object[]{
                new LateBinding("SubFolders", Convert.ToObject(fold, engine)).GetNonMissingValue()
            });
            // Bitwise OR converts both sides to int32, so flag becomes a number: false|true gives
            // 1, and 1|2 gives 3.
            BitwiseBinary bitwiseOr = new BitwiseBinary((int)JSToken.BitwiseOr);
            for(; !Convert.ToBoolean(CallEnumeratorMember(fk, "atEnd", engine), true); CallEnumeratorMember(fk, "moveNext", engine)){
                object previousFlag = flag;
                parentFrame.localVars[9] = searchFiles_regexp;
                object defaultThis = ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();
                // The recursion passes on the same pattern, callback and bSubFolder, so the file
                // filter applies at every depth.
                object subFolderResult = LateBinding.CallValue(defaultThis, searchFiles_regexp, new object[]{CallEnumeratorMember(fk, "item", engine), filePattern, funcCallBack, bSubFolder}, false, false, engine);
                searchFiles_regexp = (ScriptFunction)Convert.ToObject2(parentFrame.localVars[9], engine);
                flag = bitwiseOr.EvaluateBitwiseBinary(previousFlag, subFolderResult);
            }
        }
        // Slot 9 is restored before returning to the caller, whether that is searchFiles or an
        // outer ScanFolder.
        parentFrame.localVars[9] = searchFiles_regexp;
        return flag;
    }/* ScanFolder */

    // main's callback for each file found: the path header, the file's lines, workFunction.
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.IsNested | JSFunctionAttributeEnum.HasEngine)]
    public static object SearchFile(object thisObject, VsaEngine engine, object filepath) {
        // Reads option, argv and arg from slots 0, 1 and 8 of the enclosing frame; slot 7 holds a
        // running count of the headers printed.
        StackFrame parentFrame = (StackFrame)engine.ScriptObjectStackTop().GetParent();
        object option = parentFrame.localVars[0], argv = parentFrame.localVars[1], arg = parentFrame.localVars[8];
        object defaultThis = ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();
        object colorPath = new LateBinding("color_path", Convert.ToObject(option, engine)).GetNonMissingValue();
        object lines;

        // A header is printed only when color_path is truthy and the search can span several
        // files: more than two arguments, a wildcard in arg, or the subdir option.
        if((Relational.JScriptCompare(new LateBinding("length", Convert.ToObject(argv, engine)).GetNonMissingValue(), 2) > 0
                || RegExpPrototype.test(engine.GetOriginalRegExpConstructor().Construct("\\*|\\?", false, false, false), arg)
                || Convert.ToBoolean(new LateBinding("subdir", Convert.ToObject(option, engine)).GetNonMissingValue(), true))
                && Convert.ToBoolean(colorPath, true)){
            // The count is raised before it is shown, so header numbers keep rising from file to
            // file.
            parentFrame.localVars[7] = Convert.ToNumber(parentFrame.localVars[7]) + 1;
            string filepathText = "\u001B[01;" + Convert.ToString(colorPath, true) + "m\r\n[" + Convert.ToString(parentFrame.localVars[7], true) + "] " + Convert.ToString(filepath, true) + "\u001B[00m\r\n";
            LateBinding.CallValue(defaultThis, AnsiConsoleColorFunction, new object[]{filepathText}, false, false, engine);
        }
        try{
            object text = FileReadAll(defaultThis, engine, filepath, new LateBinding("unicodefile", Convert.ToObject(option, engine)).GetNonMissingValue());
            // The global flag turns every CRLF into LF; a lone CR is left as it is.
            object lineBreakPattern = engine.GetOriginalRegExpConstructor().Construct("\\r?\\n", false, true, false);
            object normalized = new LateBinding("replace", Convert.ToObject(text, engine)).Call(new object[]{lineBreakPattern, "\n"}, false, false, engine);
            lines = new LateBinding("split", Convert.ToObject(normalized, engine)).Call(new object[]{"\n"}, false, false, engine);
        } catch(System.Exception){
            // Any failure while reading, normalizing or splitting reports the file and returns 2
            // instead of calling workFunction.
            Error(defaultThis, engine, "无法读取文件: " + Convert.ToString(filepath, true));
            return 2;
        }
        // workFunction's result becomes the callback value that ScanFolder stores in flag.
        return workFunction(defaultThis, engine, lines, option);
    }/* SearchFile */

    /// <summary>
    /// A truthy byUnicode opens the file as Unicode. The string "auto" is truthy, so it tries
    /// Unicode first and then retries as non-Unicode; the result is null when reading fails.
    /// </summary>
    [JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasEngine)]
    public static object FileReadAll(object thisObject, VsaEngine engine, object file, object byUnicode) {
        object fso = GlobalObject.ActiveXObject.CreateInstance(new object[]{"Scripting.FileSystemObject"});
        try{
            return ReadTextFile(engine, fso, file, Convert.ToBoolean(byUnicode, true));
        } catch(System.Exception){
            // Only "auto" gets a second try; any other value returns null after the first failure.
            if(!StrictEquality.JScriptStrictEquals(byUnicode, "auto")){
                return null;
            }
            try{
                // A second failure is swallowed and falls through to return null.
                return ReadTextFile(engine, fso, file, false);
            } catch(System.Exception){
            }
        }
        return null;
    }/* FileReadAll */

    // ts = fso.OpenTextFile(file,1,false,unicode); the whole text, '' when it is empty; ts is closed after.
    private static object ReadTextFile(VsaEngine engine, object fso, object file, bool unicode) {
        // If opening fails, the exception is thrown before the try, so there is nothing to close
        // and FileReadAll catches it.
        object ts = new LateBinding("OpenTextFile", Convert.ToObject(fso, engine)).Call(new object[]{file, 1, false, unicode}, false, false, engine);
        try{
            // This check comes before ReadAll because TextStream.ReadAll raises an error on an
            // empty stream.
            if(Convert.ToBoolean(new LateBinding("AtEndOfStream", Convert.ToObject(ts, engine)).GetNonMissingValue(), true)){
                return "";
            }
            return new LateBinding("ReadAll", Convert.ToObject(ts, engine)).Call(new object[0], false, false, engine);
        } finally{
            // Close runs whether ReadAll returns or throws, and any exception still reaches the
            // caller.
            new LateBinding("Close", Convert.ToObject(ts, engine)).Call(new object[0], false, false, engine);
        }
    }
}
