using System;
using System.IO;
using DBBackupManager;

// Configuration and folders of the tests, all under the temporary XDG_DATA_HOME set by tests/run.sh.
static class TestEnv
{
    public static readonly string Data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    // Fresh config.ini holding only the given key=value pairs (the rest are Config's defaults).
    public static void Configure(params string[] kv)
    {
        if (Data == null || !Config.Dir.StartsWith(Data)) throw new InvalidOperationException("run the tests through tests/run.sh");
        if (Directory.Exists(Config.Dir)) Directory.Delete(Config.Dir, true);
        Config.Load();
        for (int i = 0; i < kv.Length; i += 2) Config.Set(kv[i], kv[i + 1]);
        Config.Save();
    }

    public static string NewDir()
    {
        string d = Path.Combine(Data, "t" + Guid.NewGuid().ToString("N").Substring(0, 8));
        Directory.CreateDirectory(d);
        return d;
    }

    public static string Write(string root, string rel, string text, DateTime? time = null)
    {
        string f = Path.Combine(root, rel);
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        File.WriteAllText(f, text);
        if (time != null) File.SetLastWriteTime(f, time.Value);
        return f;
    }

    // Source folder with files in sub-folders.
    public static string Source()
    {
        string s = NewDir();
        Write(s, "base.mdf", "data");
        Write(s, Path.Combine("logs", "base.ldf"), "log");
        return s;
    }
}
