/*
 * These tests run ncontext through the Ncontext base. Write puts a file in place, Run and
 * RunWithInput return the printed output, the error text and the exit code, and Block builds the
 * text expected for one printed block. Across the tests the exit code is 0 when a block is printed
 * and 1 when nothing matches. Wrong use gives 2, with one message on standard error and nothing on
 * standard output.
 */
namespace NContext.Tests;

// One test a job of ncontext, each run as a user runs it.
public class JobTests : Ncontext
{
    [Fact]
    public void FindsTheFirstKeyLineWithTheLinesAroundIt()
    {
        Write("a.txt", FiveLines + "\ntest again");
        Assert.Equal((Block("two", "test three", "four"), "", 0), Run("test", "a.txt"));
        Assert.Equal(("", "", 1), Run("absent", "a.txt"));
    }

    [Fact]
    public void RegexpOptionReadsSlashedKeysAsRegularExpressions()
    {
        Write("a.txt", FiveLines);
        // The i flag lets /^T.ST/ match "test three", and a key without slashes still matches as
        // plain text under -e.
        Assert.Equal((Block("two", "test three", "four"), "", 0), Run("-e", "/^T.ST/i", "a.txt"));
        Assert.Equal((Block("two", "test three", "four"), "", 0), Run("-e", "test", "a.txt"));
        // An unbalanced pattern counts as no valid key and exits with 2.
        Assert.Equal(("", "未指定有效的匹配条件，使用 --help 开关可查看帮助\n", 2), Run("-e", "/(/", "a.txt"));
    }

    [Fact]
    public void GlobalPrintsEveryBlockWithAnEmptyLineBetween()
    {
        Write("a.txt", "a\nkey 1\nb\nc\nd\nkey 2\ne");
        Assert.Equal((Block("a", "key 1", "b") + "\n" + Block("d", "key 2", "e"), "", 0), Run("-g", "key", "a.txt"));
    }

    [Fact]
    public void ContextRunsFromAndToTheGivenBounds()
    {
        Write("a.txt", FiveLines + "\nsix");
        // -f +2 reaches two lines above the key, and --to=five ends the block at the first later
        // line that matches five.
        Assert.Equal((Block("one", "two", "test three", "four", "five"), "", 0), Run("-f", "+2", "--to=five", "test", "a.txt"));
        Assert.Equal((Block("one", "two", "test three", "four", "five"), "", 0), Run("-f", "+2", "--context-to=five", "test", "a.txt"));
    }

    [Fact]
    public void Key2EndsTheSelection()
    {
        Write("a.txt", "zero\n" + FiveLines + "\nsix");
        Assert.Equal((Block("zero", "one", "two", "test three", "four"), "", 0), Run("-k", "three", "one", "a.txt"));
        Write("b.txt", "s\nk\nend\nEnd\nt");
        Assert.Equal((Block("s", "k", "end", "End", "t"), "", 0), Run("--key2=End", "k", "b.txt"));
        Assert.Equal((Block("s", "k", "end", "End"), "", 0), RunWithInput("s\nk\nend\nEnd\nt", "k", "-k", "end"));
    }

    [Fact]
    public void ReadsStandardInput()
    {
        // - names standard input, and the CRLF endings do not show in the printed lines.
        Assert.Equal((Block("two", "test three", "four"), "", 0), RunWithInput(FiveLines.Replace("\n", "\r\n"), "test", "-"));
    }

    [Fact]
    public void NumberPrefixesEachLineWithItsNumber()
    {
        Write("a.txt", FiveLines);
        // -n puts the 1-based line number and a colon before each line.
        Assert.Equal((Block("2:two", "3:test three", "4:four"), "", 0), Run("-n", "test", "a.txt"));
    }

    [Fact]
    public void HelpAndVersion()
    {
        string version = "ncontext.exe  v1.1.2  获取指定行的上下文  by [http://www.forum.example] ToolAuthor";
        Assert.Equal((version + "\n", "", 0), Run("--version"));
        (string output, string error, int code) = Run("-h");
        // The -h text begins with the version line followed by CRLF line ends, while --version
        // ends in a plain newline.
        Assert.StartsWith(version + "\r\n\r\nncontext.exe  [options]", output);
        Assert.Contains("    -c, --strictly-context\r\n", output);
        Assert.Equal(("", 0), (error, code));
    }

    [Fact]
    public void WrongUseIsReportedOnStandardError()
    {
        Assert.Equal(("", "错误的选项: --nothing\n", 2), Run("--nothing", "test"));
        Assert.Equal(("", "错误的选项: -nx\n", 2), Run("-nx", "test"));
        Assert.Equal(("", "未指定匹配条件，使用 --help 开关可查看帮助\n", 2), Run("-n"));
        // An option that needs a value but comes last is reported under its own spelling, as -f,
        // -t and --key2 are here.
        Assert.Equal(("", "错误的 --context-from 设置: -f\n", 2), Run("test", "-f"));
        Assert.Equal(("", "错误的 --context-to 设置: -t\n", 2), Run("test", "a.txt", "-t"));
        Assert.Equal(("", "错误的 --key2 设置: --key2\n", 2), Run("test", "--key2"));
    }
}
