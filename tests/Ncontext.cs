using System.Diagnostics;
using System.Text;

namespace NContext.Tests;

// Runs the built ncontext as a child process, as a user would, in a folder of files that the test writes.
public abstract class Ncontext : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets its own empty folder, which
    /// Dispose removes.
    /// </summary>
    protected readonly string Folder = Directory.CreateTempSubdirectory("ncontext-").FullName;

    protected const string FiveLines = "one\ntwo\ntest three\nfour\nfive";

    /// <summary>
    /// Encoding.UTF8.GetBytes writes no byte order mark.
    /// </summary>
    protected string Write(string name, string text) => WriteBytes(name, Encoding.UTF8.GetBytes(text));

    protected string WriteBytes(string name, byte[] bytes)
    {
        string path = Path.Combine(Folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, bytes);
        return path;
    }

    // A printed block: its lines joined by "\r\n", then the line end of Echo.
    protected static string Block(params string[] lines) => string.Join("\r\n", lines) + "\n";

    protected (string Out, string Err, int Code) Run(params string[] args) => RunWithInput(null, args);

    protected (string Out, string Err, int Code) RunWithInput(string input, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = Folder,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        // Runs the ncontext.dll found beside the test assembly.
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ncontext.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        // .NET writes the console's colours to a redirected output as ANSI codes only with these.
        start.Environment["DOTNET_SYSTEM_CONSOLE_ALLOW_ANSI_COLOR_REDIRECTION"] = "1";
        start.Environment["TERM"] = "xterm";
        using Process process = Process.Start(start);
        if (input != null) process.StandardInput.Write(input);
        // Closed even without input, so a program that reads standard input sees its end instead
        // of waiting.
        process.StandardInput.Close();
        // Standard error is drained in the background while standard output is read, so neither
        // full pipe can stall the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (output, error.Result, process.ExitCode);
    }

    public void Dispose() => Directory.Delete(Folder, true);
}
