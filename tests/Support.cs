using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

/// <summary>Temporary folders and small helpers shared by the tests.</summary>
static class Support
{
    public static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "launcher-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>Writes text (UTF-8, no BOM) to a file under dir, creating its folders.</summary>
    public static string Write(string dir, string relative, string text)
    {
        var path = Path.Combine(dir, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text, new UTF8Encoding(false));
        return path;
    }

    public static string Md5(string text)
    {
        using (var md5 = MD5.Create())
            return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>The checkout's root (tests/bin/Debug/net48 is four levels below it).</summary>
    public static string Repo => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));

    public static void Delete(string dir)
    {
        try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}

/// <summary>Progress that records each report at once, on the reporting thread.</summary>
class Reports<T> : IProgress<T>
{
    public readonly List<T> Items = new List<T>();
    public void Report(T value) { lock (Items) Items.Add(value); }
}
