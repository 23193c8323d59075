/*
 * Turns the script host's command-line arguments into an options object and a list of positional
 * arguments. pretreatmentArguments walks the arguments in order, expanding short switch clusters
 * and splitting long switches at '='. It records each flag on a JScript object through late-bound
 * SetOption and GetOption, and its helpers consume a following argument by advancing the shared
 * loop index. Color switches build up semicolon-joined codes, and overridden codes are removed
 * once every argument has been read. The method returns 2 on a bad option, null after help, the
 * Echo result for --version, and otherwise an object holding option and argv.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

using Microsoft.JScript;
using Microsoft.JScript.Vsa;

public partial class ContextGrep : GlobalScope {
	/// <summary>
	/// Matches the first two-digit code followed by ';' whose first digit starts another two-digit
	/// code later on; for "31;40;32", group 1 is empty, group 2 is "3" and group 3 is "40;32", so
	/// "31;" is dropped.
	/// </summary>
	private static readonly Regex RepeatedColorPattern = new Regex("^(.*?)(\\d)\\d;(.*\\2\\d.*)", RegexOptions.ECMAScript);

	[JSFunction(JSFunctionAttributeEnum.HasThisObject | JSFunctionAttributeEnum.HasStackFrame | JSFunctionAttributeEnum.HasEngine)]
	public static object pretreatmentArguments(object @this, VsaEngine engine) {
		// Script scope handed to Error, Usage and ColorCode2AnsiColor.
		object scope = ((IActivationObject)engine.ScriptObjectStackTop()).GetDefaultThisObject();

		// Defaults before parsing: one line of context on each side, no keys, and empty color
		// strings that ApplyColor treats as unset.
		JSObject option = engine.GetOriginalObjectConstructor().ConstructObject();
		option.SetMemberValue2("context_from", 1);
		option.SetMemberValue2("context_to", 1);
		option.SetMemberValue2("key1", false);
		option.SetMemberValue2("key2", false);
		option.SetMemberValue2("color_key", "");
		option.SetMemberValue2("color_info", "");
		option.SetMemberValue2("color_path", "");
		ArrayObject argv = Globals.ConstructArrayLiteral(new object[0]);

		// index is also advanced inside the loop by TryTakeNextArgument and by "--", so values
		// consumed there are never parsed again as arguments.
		for (int index = 0; index < ScriptArgumentCount(engine); index++) {
			object argument = ScriptArgument(engine, index);
			// A lone "-", or a '-' followed by a line terminator, is positional; the raw argument
			// object is pushed, not its string form.
			if (!IsSwitch(Convert.ToString(ScriptArgument(engine, index), true))) {
				CallMember(argv, "push", engine, argument);
				continue;
			}

			// Lowercased copy used to match short switches and in error messages; long-switch
			// values are taken from the unchanged argument below, so their case is kept.
			string text = Convert.ToString(argument, true).ToLowerInvariant();
			List<string> switches = new List<string>();
			if (!IsLongSwitch(text)) {
				// A cluster such as "-in" expands to "-i" and "-n", and each is handled in turn by
				// the loop below.
				foreach (char letter in text.Substring(1)) {
					if (!IsLineTerminator(letter))
						switches.Add("-" + letter);
				}
			} else {
				// Only the name and the first value part are kept: "--key2=a=b" yields "--key2"
				// and "a".
				string[] parts = Convert.ToString(argument, true).Split('=');
				for (int n = 0; n < parts.Length && n < 2; n++)
					switches.Add(n == 0 ? parts[n].ToLowerInvariant() : parts[n]);
			}

			for (int position = 0; position < switches.Count; position++) {
				object value;
				switch (switches[position]) {
					case "-c":
					case "--strictly-context":
						SetOption(option, "strictly_context", true);
						break;
					case "-s":
					case "--subdir":
						SetOption(option, "subdir", true);
						break;
					case "-i":
					case "--ignorecase":
						SetOption(option, "ignorecase", true);
						break;
					case "-o":
					case "--overlap":
						SetOption(option, "overlap", true);
						break;
					case "-n":
					case "--number":
						SetOption(option, "number", true);
						break;
					case "--color":
						SetOption(option, "color", true);
						// With no "=code", this seeds all three color fields with their defaults;
						// with a code, it appends that code to all three.
						if (!ApplyColor(scope, engine, option, text, switches, ref index,
								new[] { "color_key", "color_info", "color_path" },
								new[] { "31;40", "33", "37;45" })) {
							Error(scope, engine, "错误的 --color 设置: " + text);
							return 2;
						}
						break;
					case "--color-key":
						SetOption(option, "color", true);
						if (!ApplyColor(scope, engine, option, text, switches, ref index,
								new[] { "color_key" }, new[] { "31;40" })) {
							Error(scope, engine, "错误的 --color-key 设置: " + text);
							return 2;
						}
						break;
					case "--color-info":
						SetOption(option, "color", true);
						if (!ApplyColor(scope, engine, option, text, switches, ref index,
								new[] { "color_info" }, new[] { "33" })) {
							Error(scope, engine, "错误的 --color-info 设置: " + text);
							return 2;
						}
						break;
					case "--color-path":
						if (!ApplyColor(scope, engine, option, text, switches, ref index,
								new[] { "color_path" }, new[] { "37;45" })) {
							Error(scope, engine, "错误的 --color-path 设置: " + text);
							return 2;
						}
						break;
					case "-g":
					case "--global":
						SetOption(option, "global", true);
						break;
					case "-r":
					case "--repeat-option.key1":
					case "--repeat-option-key1":
						SetOption(option, "repeat_key1", true);
						break;
					case "--repeat-option.key2":
					case "--repeat-option-key2":
						SetOption(option, "repeat_key2", true);
						break;
					case "-e":
					case "--regexp":
						SetOption(option, "regexp", true);
						break;
					case "--version":
						// Parsing stops at once and the caller gets whatever Echo returns.
						return CallMember(ScriptHost, "Echo", engine, Context_version);
					case "-h":
					case "--help":
						Usage(scope, engine, Missing.Value);
						return null;
					case "-u":
					case "--unicodefile":
						SetOption(option, "unicodefile", true);
						break;
					case "--unicodefile-auto":
						SetOption(option, "unicodefile", "auto");
						break;
					case "--":
						// Everything after "--" is positional; moving index to the count also ends
						// the outer loop.
						while (++index < ScriptArgumentCount(engine))
							CallMember(argv, "push", engine, ScriptArgument(engine, index));
						break;
					case "-f":
					case "--from":
					case "--context-from":
						// The value comes from "=value", or from the next argument when the switch
						// stands alone; in "-fk" the cluster has two entries, so it fails.
						if (!TryReadValue(engine, text, switches, ref index, out value)) {
							Error(scope, engine, "错误的 --context-from 设置: " + text);
							return 2;
						}
						SetOption(option, "context_from", value);
						break;
					case "-t":
					case "--to":
					case "--set-context-to":
					case "--context-to":
						if (!TryReadValue(engine, text, switches, ref index, out value)) {
							Error(scope, engine, "错误的 --context-to 设置: " + text);
							return 2;
						}
						SetOption(option, "context_to", value);
						break;
					case "-k":
					case "--key2":
						if (!TryReadValue(engine, text, switches, ref index, out value)) {
							Error(scope, engine, "错误的 --key2 设置: " + text);
							return 2;
						}
						SetOption(option, "key2", value);
						break;
					default:
						Error(scope, engine, "错误的选项: " + text);
						return 2;
				}
				// A long switch holds at most its name and its value in switches, so only the
				// first entry is treated as a switch.
				if (IsLongSwitch(text))
					break;
			}
		}

		// Runs after every switch has been read, so a code given later removes an earlier one with
		// the same first digit, including a default.
		SetOption(option, "color_key", RemoveOverriddenColors(GetOption(option, "color_key")));
		SetOption(option, "color_info", RemoveOverriddenColors(GetOption(option, "color_info")));
		SetOption(option, "color_path", RemoveOverriddenColors(GetOption(option, "color_path")));

		if (!Convert.ToBoolean(argv.length, true)) {
			Error(scope, engine, "未指定匹配条件，使用 --help 开关可查看帮助");
			return 2;
		}
		// With only a key given, "-" is added as the second positional argument.
		if (Convert.ToNumber(argv.length) == 1)
			CallMember(argv, "push", engine, "-");
		// argv still keeps the key as its first element.
		SetOption(option, "key1", argv[0]);

		JSObject result = engine.GetOriginalObjectConstructor().ConstructObject();
		result.SetMemberValue2("option", option);
		result.SetMemberValue2("argv", argv);
		return result;
	}

	/// <summary>
	/// Returns false only when no code is available or ColorCode2AnsiColor gives a falsy result.
	/// For a long switch without "=code", each field that is still falsy gets its default and
	/// nothing else changes. Otherwise the converted color is appended after ';' to every listed
	/// field, so a field that was empty starts with ';' until RemoveOverriddenColors trims it.
	/// </summary>
	private static bool ApplyColor(object scope, VsaEngine engine, JSObject option, string text, List<string> switches, ref int index, string[] fields, string[] defaults) {
		object code;
		if (IsLongSwitch(text)) {
			if (switches.Count != 2) {
				for (int n = 0; n < fields.Length; n++) {
					if (!Convert.ToBoolean(GetOption(option, fields[n]), true))
						SetOption(option, fields[n], defaults[n]);
				}
				return true;
			}
			code = switches[1];
		} else if (!TryTakeNextArgument(engine, switches, ref index, out code)) {
			return false;
		}

		object color = ColorCode2AnsiColor(scope, engine, code);
		if (!Convert.ToBoolean(color, true))
			return false;
		foreach (string field in fields)
			SetOption(option, field, Convert.ToString(GetOption(option, field), true) + ";" + Convert.ToString(color, true));
		return true;
	}

	private static bool TryReadValue(VsaEngine engine, string text, List<string> switches, ref int index, out object value) {
		if (switches.Count == 2 && IsLongSwitch(text)) {
			value = switches[1];
			return true;
		}
		return TryTakeNextArgument(engine, switches, ref index, out value);
	}

	private static bool TryTakeNextArgument(VsaEngine engine, List<string> switches, ref int index, out object value) {
		// Only a switch standing alone (one entry) may consume the next argument, and only if one
		// exists; index moves forward so the caller skips that argument.
		if (switches.Count == 1 && ScriptArgumentCount(engine) > index + 1) {
			index++;
			value = ScriptArgument(engine, index);
			return true;
		}
		value = null;
		return false;
	}

	/// <summary>
	/// Removes overridden codes until the pattern no longer matches, then trims a ';' at either
	/// end; ";32" becomes "32", and "31;40;32" becomes "40;32".
	/// </summary>
	private static string RemoveOverriddenColors(object value) {
		string colors = Convert.ToString(value, true);
		Match match;
		while ((match = RepeatedColorPattern.Match(colors)).Success)
			colors = match.Groups[1].Value + match.Groups[3].Value;
		if (colors.StartsWith(";", System.StringComparison.Ordinal))
			colors = colors.Substring(1);
		if (colors.EndsWith(";", System.StringComparison.Ordinal))
			colors = colors.Substring(0, colors.Length - 1);
		return colors;
	}

	private static bool IsSwitch(string text) {
		// Needs a second character, so "-" by itself is never a switch.
		return text.Length > 1 && text[0] == '-' && !IsLineTerminator(text[1]);
	}

	private static bool IsLongSwitch(string text) {
		return text.StartsWith("--", System.StringComparison.Ordinal);
	}

	/// <summary>
	/// The four ECMAScript line terminators: LF, CR, line separator and paragraph separator.
	/// </summary>
	private static bool IsLineTerminator(char letter) {
		return letter == '\n' || letter == '\r' || letter == '\u2028' || letter == '\u2029';
	}

	/// <summary>
	/// Late-bound call ScriptHost.Arguments(index).
	/// </summary>
	private static object ScriptArgument(VsaEngine engine, int index) {
		return CallMember(ScriptHost, "Arguments", engine, index);
	}

	/// <summary>
	/// Reads ScriptHost.Arguments.length through two late bindings and converts it to int for the
	/// loop bound.
	/// </summary>
	private static int ScriptArgumentCount(VsaEngine engine) {
		LateBinding arguments = new LateBinding("Arguments");
		arguments.obj = Convert.ToObject(ScriptHost, engine);
		LateBinding length = new LateBinding("length");
		length.obj = Convert.ToObject(arguments.GetNonMissingValue(), engine);
		return Convert.ToInt32(length.GetNonMissingValue());
	}

	/// <summary>
	/// Resolves and calls the named member on target at run time, passing the given arguments.
	/// </summary>
	private static object CallMember(object target, string name, VsaEngine engine, params object[] arguments) {
		LateBinding member = new LateBinding(name);
		member.obj = Convert.ToObject(target, engine);
		return member.Call(arguments, false, false, engine);
	}

	/// <summary>
	/// Late-bound read of option[name].
	/// </summary>
	private static object GetOption(JSObject option, string name) {
		LateBinding member = new LateBinding(name);
		member.obj = option;
		return member.GetNonMissingValue();
	}

	/// <summary>
	/// Assigns option[name] through an indexed property set, also for names absent from the
	/// defaults, such as "strictly_context".
	/// </summary>
	private static void SetOption(JSObject option, string name, object value) {
		LateBinding.SetIndexedPropertyValueStatic(option, new object[] { name }, value);
	}
}
