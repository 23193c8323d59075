/*
 * These tests pin down how keys are read: plain text, quoted text, line numbers, line lists and
 * regular expressions. They also cover how context bounds, strict context (-c) and key2 interact
 * near the file edges, and when overlapping or repeated matches merge into one block or stay
 * apart. The last tests cover how folders, wildcards and encodings pick and read files, and how
 * colours are written as ANSI escape sequences.
 */
using System.Text;

namespace NContext.Tests;

// The rules that the jobs rest on.
public class RuleTests : Ncontext
{
    [Fact]
    public void KeyNearTheTopGetsTheLinesAboveIt()
    {
        Write("a.txt", "l1\ntest2\nl3\nl4\nl5\nl6");
        Assert.Equal((Block("l1", "test2", "l3"), "", 0), Run("test", "a.txt"));
        Assert.Equal((Block("l1", "test2", "l3", "l4"), "", 0), Run("-f", "+3", "l3", "a.txt"));
        // Under -c the whole context must exist. One line above test2 does, two lines do not, so
        // that run prints nothing and exits 1. From l3, two lines up reach l1 exactly.
        Assert.Equal((Block("l1", "test2", "l3"), "", 0), Run("-c", "-f", "+1", "test", "a.txt"));
        Assert.Equal(("", "", 1), Run("-c", "-f", "+2", "test", "a.txt"));
        Assert.Equal((Block("l1", "test2", "l3", "l4"), "", 0), Run("-c", "-f", "+2", "l3", "a.txt"));
    }

    [Fact]
    public void KeysAreTextQuotedTextOrLineNumbers()
    {
        Write("a.txt", "abc\na.c\nPlus +1\nend\ntail");
        // Without -e a key is literal text, so a.c matches the line "a.c" and not "abc".
        Assert.Equal((Block("abc", "a.c", "Plus +1"), "", 0), Run("a.c", "a.txt"));
        Assert.Equal((Block("a.c", "Plus +1", "end"), "", 0), Run("'+1'", "a.txt"));
        // Quoted '+1' is text, but a bare +1 is refused for key1 with exit code 2.
        Assert.Equal(("", "key1 部分不支持 +N 格式的参数，字符串请写为 '+N'\n", 2), Run("+1", "a.txt"));
        Assert.Equal(("", "", 1), Run("PLUS", "a.txt"));
        Assert.Equal((Block("a.c", "Plus +1", "end"), "", 0), Run("-i", "PLUS", "a.txt"));
        Assert.Equal((Block("Plus +1", "end", "tail"), "", 0), Run("4", "a.txt"));
        Write("b.txt", "a\n-x\nb");
        // -- ends the options, so -x is read as the key.
        Assert.Equal((Block("a", "-x", "b"), "", 0), Run("--", "-x", "b.txt"));
    }

    [Fact]
    public void LineListsCountFromTheEndAndMergeTheirRanges()
    {
        Write("a.txt", "L1\nL2\nL3\nL4\nL5\nL6\nL7\nL8\nL9");
        Assert.Equal((Block("L1", "L2", "L3") + "\n" + Block("L6", "L7", "L8", "L9"), "", 0), Run("-g", "2,-3--2", "a.txt"));
        // 3-4 gives L2 to L5 and 5 gives L4 to L6; because the ranges overlap, one block, L2 to
        // L6, is printed.
        Assert.Equal((Block("L2", "L3", "L4", "L5", "L6"), "", 0), Run("-g", "3-4,5", "a.txt"));
        Assert.Equal((Block("L1", "L2", "L3", "L4", "L5", "L6", "L7"), "", 0), Run("-g", "2-4,3-6", "a.txt"));
        // A single number inside a range adds nothing: 3 (L2 to L4) lies within 3-4 (L2 to L5).
        Assert.Equal((Block("L2", "L3", "L4", "L5"), "", 0), Run("-g", "3,3-4", "a.txt"));
    }

    [Fact]
    public void RegexpLiteralsKeepTheirFlagsAndEscapedSlashes()
    {
        Write("a.txt", "start\nx\na/B\ny\nend\nz");
        // \/ is an escaped slash inside the literal. Without the i flag, A/b does not match a/B.
        Assert.Equal((Block("x", "a/B", "y"), "", 0), Run("-e", "/A\\/b/i", "a.txt"));
        Assert.Equal(("", "", 1), Run("-e", "/A\\/b/", "a.txt"));
        Assert.Equal((Block("start", "x", "a/B", "y", "end"), "", 0), Run("-e", "-f", "/^s/", "-t", "/^e/", "/\\//", "a.txt"));
        Assert.Equal((Block("x", "a/B", "y"), "", 0), Run("-e", "'a/B'", "a.txt"));
    }

    [Fact]
    public void OverlapAndRepeatedKeys()
    {
        Write("a.txt", "a\nk1\nk2\nb\nc");
        // With -o, the adjacent matches k1 and k2 each get their own overlapping block. With -r,
        // the run of key lines forms one block from a to b.
        Assert.Equal((Block("a", "k1", "k2") + "\n" + Block("k1", "k2", "b"), "", 0), Run("-g", "-o", "k", "a.txt"));
        Assert.Equal((Block("a", "k1", "k2", "b"), "", 0), Run("-r", "k", "a.txt"));
        Write("b.txt", "k\ne1\ne2\nx\ny");
        // key2 stops at the first e line, e1, and one line after it, e2, ends the block.
        Assert.Equal((Block("k", "e1", "e2"), "", 0), Run("-k", "e", "k", "b.txt"));
        // With repeat for key2, both dot and dash spellings let consecutive key2 lines extend the
        // end. e1 and e2 both match, so the block runs on to x.
        Assert.Equal((Block("k", "e1", "e2", "x"), "", 0), Run("--repeat-option.key2", "-k", "e", "k", "b.txt"));
        Assert.Equal((Block("k", "e1", "e2", "x"), "", 0), Run("--repeat-option-key2", "-k", "e", "k", "b.txt"));
        Write("c.txt", "a\nb\nk1\nk2");
        // When the key lines end the file, the block stops there with no line after.
        Assert.Equal((Block("b", "k1", "k2"), "", 0), Run("-r", "k", "c.txt"));
        Write("d.txt", "s\nk\nx\ne1\ne2");
        Assert.Equal((Block("s", "k", "x", "e1", "e2"), "", 0), Run("-k", "e", "k", "d.txt"));
        Assert.Equal((Block("s", "k", "x", "e1", "e2"), "", 0), Run("--repeat-option.key2", "-k", "e", "k", "d.txt"));
        Write("e.txt", "s\nstart\nx\nend");
        // -t zz never matches, so without -c the block still prints and ends at key2; with -c the
        // failed bound gives exit 1.
        Assert.Equal((Block("s", "start", "x", "end"), "", 0), Run("-t", "zz", "start", "-k", "end", "e.txt"));
        Assert.Equal(("", "", 1), Run("-c", "-t", "zz", "start", "-k", "end", "e.txt"));
    }

    [Fact]
    public void ContextBoundsByLineNumberOrToTheEnd()
    {
        Write("a.txt", FiveLines + "\nsix");
        Assert.Equal((Block("one", "two", "test three", "four", "five"), "", 0), Run("-f", "1", "-t", "5", "test", "a.txt"));
        // A -t that never matches lets the context run to the end of the file, unless -c is set.
        Assert.Equal((Block("two", "test three", "four", "five", "six"), "", 0), Run("-t", "absent", "test", "a.txt"));
        Assert.Equal(("", "", 1), Run("-c", "-t", "absent", "test", "a.txt"));
        Assert.Equal(("", "上文条件不支持指定行号区间\n", 2), Run("-f", "1,3", "test", "a.txt"));
    }

    [Fact]
    public void Key2TakesLineNumbersAndCounts()
    {
        Write("a.txt", FiveLines + "\nsix\nseven");
        Assert.Equal((Block("one", "two", "test three", "four", "five"), "", 0), Run("-k", "+2", "two", "a.txt"));
        Assert.Equal((Block("one", "two", "test three", "four", "five", "six"), "", 0), Run("--key2=5", "two", "a.txt"));
    }

    [Fact]
    public void FoldersWildcardsAndSubfolders()
    {
        Write("dir/x.txt", "a\ntest x\nb");
        Write("dir/z.md", "test z");
        Write("dir/sub/y.txt", "c\ntest y\nd");
        // A folder gives its own files in ordinal name order, whatever their extension. The blocks
        // of different files are joined with nothing between them, and sub is not entered without
        // -s.
        Assert.Equal((Block("a", "test x", "b") + Block("test z"), "", 0), Run("-g", "test", "dir"));
        Assert.Equal((Block("a", "test x", "b"), "", 0), Run("test", "dir/*.txt"));
        // -s also searches subfolders, ? stands for one character, and a backslash separates
        // folders as a slash does.
        Assert.Equal((Block("a", "test x", "b") + Block("c", "test y", "d"), "", 0), Run("-s", "test", "dir\\?.txt"));
        // Files named one by one are searched in the order given.
        Assert.Equal((Block("c", "test y", "d") + Block("a", "test x", "b"), "", 0), Run("test", "dir/sub/y.txt", "dir/x.txt"));
    }

    [Fact]
    public void UnicodeFilesAndUnreadableOnes()
    {
        WriteBytes("u16.txt", Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("a\r\ntesté\r\nb")).ToArray());
        string odd = Write("odd.txt", "ab\ntest\nc");
        // -u reads UTF-16 little-endian and skips the FF FE mark. odd.txt has nine bytes, an odd
        // count, so it cannot be read as Unicode and exits with 2. --unicodefile-auto reads it as
        // plain text instead.
        Assert.Equal((Block("a", "testé", "b"), "", 0), Run("-u", "test", "u16.txt"));
        Assert.Equal(("", "无法读取文件: " + odd + "\n", 2), Run("-u", "test", "odd.txt"));
        Assert.Equal((Block("ab", "test", "c"), "", 0), Run("--unicodefile-auto", "test", "odd.txt"));
    }

    [Fact]
    public void ColoursGoThroughTheConsole()
    {
        Write("a.txt", "two\ntest \u001b[00m three\nfour");
        (string output, string error, int code) = Run("--color", "-n", "test", "a.txt");
        // In ANSI codes, 33 is yellow for the line number, 31 is red and 40 is a black background.
        // An escape sequence already in the file passes through unchanged.
        Assert.Contains("\u001b[33m2:", output);
        Assert.Contains("\u001b[31m", output);
        Assert.Contains("\u001b[40mtest \u001b[00m three", output);
        Assert.Equal(("", 0), (error, code));
        // --color=blue,white writes 37 (white text) with 44 (blue background). The 39;49 resets
        // are removed before checking.
        Assert.Contains("\u001b[37m\u001b[44mtest", Run("--color=blue,white", "test", "a.txt").Out.Replace("\u001b[39;49m", ""));
        Assert.Equal(("", "错误的 --color 设置: --color=bluex\n", 2), Run("--color=bluex", "test", "a.txt"));
        Assert.Equal(("", "错误的 --color-info 设置: --color-info=red,x\n", 2), Run("--color-info=red,x", "test", "a.txt"));
        string path = Write("dir/b.txt", "test");
        // A wildcard that picks files prints a header for each file: a blank line, then [1] and
        // the path that Write returned, in the colour set by --color-path.
        Assert.StartsWith("\u001b[33m\r\n[1] " + path, Run("--color-path=yellow", "test", "dir/*.txt").Out.Replace("\u001b[39;49m", ""));
    }
}
