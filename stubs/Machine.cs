// Shared by the stand-ins in stubs/ (linked into each): the folder that stands in for the machine.
// It is the path in STANDIN_MACHINE, else the folder "machine" in the current directory; one value a file,
// read at each call (README, "The machine folder").
using System;
using System.IO;

static class Machine
{
    static object _lockObj = new object();

    public static string PathOf(string name)
    {
        string folder = Environment.GetEnvironmentVariable("STANDIN_MACHINE");
        return Path.Combine(string.IsNullOrEmpty(folder) ? Path.Combine(Environment.CurrentDirectory, "machine") : folder, name);
    }

    /// <summary>The file's trimmed text, or fallback when the file is missing.</summary>
    public static string Read(string name, string fallback)
    {
        string path = PathOf(name);
        return File.Exists(path) ? File.ReadAllText(path).Trim() : fallback;
    }

    public static void Write(string name, string value)
    {
        Save(name, FileMode.Create, value);
    }

    public static void AppendLine(string name, string line)
    {
        Save(name, FileMode.Append, line + "\n");
    }

    /// <summary>Writes with the file left open to readers and writers, so that a test reading it meanwhile does not make the write fail.</summary>
    static void Save(string name, FileMode mode, string text)
    {
        lock (_lockObj)
        {
            string path = PathOf(name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (StreamWriter writer = new StreamWriter(new FileStream(path, mode, FileAccess.Write, FileShare.ReadWrite)))
                writer.Write(text);
        }
    }
}
