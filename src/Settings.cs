using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;

internal partial class App
{
    // The timer-resolution boot script is hidden data; it is not part of this build.
    public static byte[] TimerResScriptData = new byte[0];

    public static string DecodeScript(byte[] data)
    {
        throw new NotSupportedException("the timer-resolution boot script is not part of this build");
    }

    // Embedded payload `index`, unchanged.
    public static byte[] CompressedPayloadBytes(int index)
    {
        // Resources are named payload0 to payload4, and the bytes come back as stored.
        using (Stream stream = typeof(App).Assembly.GetManifestResourceStream("payload" + index))
        {
            MemoryStream copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    public void OnOpenTCPOptimizer(object c0, RoutedEventArgs c1)
    {
        try
        {
            // A fixed name in the temp folder, so every launch uses the same path.
            string path = Path.Combine(Path.GetTempPath(), "TCPOptimizer.exe");
            DecompressTcpOptimizer(path);
            Process.Start(path);
            SettingsPageStatus.Text = "TCP Optimizer launched.";
        }
        catch (Exception ex)
        {
            SettingsPageStatus.Text = "TCP Optimizer could not be launched: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void InvokeAutoCitizenFxIni(object sender)
    {
        // The path is under LocalAppData. The file must already exist, otherwise ApplyIniTweaks
        // shows the error.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM", "FiveM.app", "CitizenFX.ini");
        ApplyIniTweaks(path, "CitizenFX.ini", new string[] { "DisableOSVersionCheck=1", "EnableFullMemoryDump=0", "DisableCrashUpload=1" });
    }

    public void InvokeAutoSystemIni(object sender)
    {
        // Writing to the Windows folder usually needs administrator rights. A failure shows in the
        // status line.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "system.ini");
        ApplyIniTweaks(path, "system.ini", new string[] { "ConservativeSwapfileUsage=1", "DMABufferSize=64", "PageBuffers=32" });
    }

    public void ApplyIniTweaks(string path, string friendlyName, string[] tuned)
    {
        try
        {
            int count = MergeIniFile(path, tuned);
            SettingsPageStatus.Text = friendlyName + ": " + count + " keys set.";
        }
        catch (Exception ex)
        {
            SettingsPageStatus.Text = friendlyName + " tweak failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    // Replaces each tuned key's line where it stands and appends the tuned keys not found;
    // every other line stays. Returns the number of tuned keys.
    public static int MergeIniFile(string path, string[] tuned)
    {
        // A missing file is reported rather than created.
        if (!File.Exists(path)) throw new FileNotFoundException(path + " was not found.");
        List<string> lines = new List<string>(File.ReadAllLines(path));
        List<string> missing = new List<string>(tuned);
        for (int i = 0; i < lines.Count; i++)
        {
            string key = GetIniKey(lines[i]);
            foreach (string line in tuned)
            {
                // Lines without a key are never replaced. Every line with a tuned key is replaced,
                // duplicates included.
                if (key == null || key != GetIniKey(line)) continue;
                lines[i] = line;
                missing.Remove(line);
            }
        }
        // Keys not found go to the end of the file, under whichever section comes last.
        lines.AddRange(missing);
        File.WriteAllLines(path, lines.ToArray());
        // Counts every tuned key, whether replaced or appended.
        return tuned.Length;
    }

    public static int RunPwshCode(string code, ref string output, ref string error)
    {
        // The whole script goes in as one quoted argument. -NoProfile keeps profile scripts out of
        // the output, and -NonInteractive makes a prompt fail instead of hanging.
        return RunHidden("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -Command " + QuoteArgument(code), ref output, ref error);
    }

    // "HKEY_LOCAL_MACHINE\...", "HKLM\..." and likewise HKCU into the hive and the rest.
    public static void SplitHive(string key, ref RegistryKey root, ref string subPath)
    {
        // E.g. "HKLM\SOFTWARE\X" gives Registry.LocalMachine and "SOFTWARE\X". With no backslash,
        // subPath is "" and the hive itself is used.
        int cut = key.IndexOf('\\');
        string hive = (cut < 0) ? key : key.Substring(0, cut);
        subPath = (cut < 0) ? "" : key.Substring(cut + 1);
        string upper = hive.ToUpperInvariant();
        // Hive names match case-insensitively, and only local machine and current user are known.
        if (upper == "HKEY_LOCAL_MACHINE" || upper == "HKLM") root = Registry.LocalMachine;
        else if (upper == "HKEY_CURRENT_USER" || upper == "HKCU") root = Registry.CurrentUser;
        else throw new Exception("unknown registry hive: " + hive);
    }
}
