// Stand-in for the Windows Script Runtime's Scripting.FileSystemObject (scrrun.dll), over System.IO:
// the folders, files and text streams that ncontext reaches. Both '\' and '/' separate folders.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Scripting
{
    public sealed class FileSystemObject
    {
        internal static string LocalPath(object path) => Microsoft.JScript.Convert.ToString(path, true).Replace('\\', '/');

        public bool FolderExists(object path) => Directory.Exists(LocalPath(path));

        public Folder GetFolder(object path) =>
            FolderExists(path) ? new Folder(System.IO.Path.GetFullPath(LocalPath(path))) : throw new DirectoryNotFoundException("Path not found: " + path);

        // format true reads UTF-16 little-endian ("Unicode"), false the ANSI code page, which is UTF-8 here.
        public TextStream OpenTextFile(object path, int iomode, bool create, bool format)
        {
            // iomode and create are ignored here, so the file must exist and is always read whole.
            // The Script Runtime also opens files for writing or appending, and with create set it
            // makes a missing file.
            byte[] bytes = System.IO.File.ReadAllBytes(LocalPath(path));
            if (!format) return new TextStream(new StringReader(Encoding.UTF8.GetString(bytes)), null);
            if (bytes.Length % 2 != 0) throw new InvalidDataException("Not a Unicode text file: " + path);
            int skip = bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xFE ? 2 : 0;
            return new TextStream(new StringReader(Encoding.Unicode.GetString(bytes, skip, bytes.Length - skip)), null);
        }

        public TextStream GetStandardStream(int type) => type switch
        {
            0 => new TextStream(System.Console.In, null),
            1 => new TextStream(null, System.Console.Out),
            _ => new TextStream(null, System.Console.Error),
        };
    }

    public sealed class Folder(string path)
    {
        public string Path { get; } = path;
        public string Name => System.IO.Path.GetFileName(Path);
        public IEnumerable<File> Files => Directory.GetFiles(Path).Order(System.StringComparer.Ordinal).Select(f => new File(f));
        public IEnumerable<Folder> SubFolders => Directory.GetDirectories(Path).Order(System.StringComparer.Ordinal).Select(d => new Folder(d));
        public override string ToString() => Path;
    }

    public sealed class File(string path)
    {
        public string Path { get; } = path;
        public string Name => System.IO.Path.GetFileName(Path);
        public override string ToString() => Path;
    }

    public sealed class TextStream(TextReader reader, TextWriter writer)
    {
        public bool AtEndOfStream => reader.Peek() < 0;
        public string ReadAll() => reader.ReadToEnd();
        public void Close() => reader.Dispose();
        public void WriteLine(string text) => writer.WriteLine(text);
    }
}
