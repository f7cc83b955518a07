using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Controls;

internal partial class App
{
    // Adapter page sections, in load order; each row: { key, label, queried property, kind, options }.
    public static string[] AdpSectionNames = new string[] { "Global", "RSS", "Interface", "Advanced", "Power", "AFD" };
    /// <summary>
    /// The outer index is the section number shared by AdpSectionNames, the panel list in
    /// InitializeAdapterPage, the query order in AdpQueries and the i of MapAdpSection and
    /// ApplyAdpCmdlet. Sections must be added or reordered in all of them together. row[0] is the
    /// key in AdpLoadResult.Values and must be unique. row[2] is both the property read back and
    /// the parameter or registry value name written.
    /// </summary>
    public static string[][][] AdpSectionRows = new string[][][]
    {
        new string[][]
        {
            new string[] { "Global::AutoTuningLevelLocal", "Receive window auto-tuning", "AutoTuningLevelLocal", "combo", "Disabled,HighlyRestricted,Restricted,Normal,Experimental" },
            new string[] { "Global::CongestionProvider", "Congestion provider", "CongestionProvider", "combo", "CTCP,DCTCP,CUBIC,NewReno" },
            new string[] { "Global::EcnCapability", "ECN capability", "EcnCapability", "combo", "Enabled,Disabled" },
            new string[] { "Global::Timestamps", "RFC 1323 timestamps", "Timestamps", "combo", "Enabled,Disabled" },
            new string[] { "Global::InitialRtoMs", "Initial RTO (ms)", "InitialRtoMs", "text", null }
        },
        new string[][]
        {
            new string[] { "Rss::Status", "RSS", "Enabled", "combo", "Enable,Disable" },
            new string[] { "Rss::Queues", "Receive queues", "NumberOfReceiveQueues", "comboE", "1,2,4,8,16" },
            new string[] { "Rss::Profile", "Profile", "Profile", "combo", "Closest,ClosestStatic,NUMA,NUMAStatic,Conservative" },
            new string[] { "Rss::Base", "Base processor", "BaseProcessorNumber", "text", null },
            new string[] { "Rss::Max", "Max processor", "MaxProcessorNumber", "text", null },
            new string[] { "Rss::MaxProcs", "Max processors", "MaxProcessors", "text", null }
        },
        new string[][]
        {
            new string[] { "Iface::InterfaceMetric", "Interface metric", "InterfaceMetric", "text", null },
            new string[] { "Iface::AutomaticMetric", "Automatic metric", "AutomaticMetric", "combo", "Enabled,Disabled" },
            new string[] { "Iface::Dhcp", "DHCP", "Dhcp", "combo", "Enabled,Disabled" },
            new string[] { "Iface::RouterDiscovery", "Router discovery", "RouterDiscovery", "combo", "Enabled,Disabled,ControlledByDHCP" }
        },
        new string[][]
        {
            new string[] { "Adv::*InterruptModeration", "Interrupt moderation (*InterruptModeration)", "*InterruptModeration", "combo", "0,1" },
            new string[] { "Adv::*FlowControl", "Flow control (*FlowControl)", "*FlowControl", "combo", "0,1,2,3" },
            new string[] { "Adv::*JumboPacket", "Jumbo packet (*JumboPacket)", "*JumboPacket", "comboE", "1514,4088,9014" },
            new string[] { "Adv::*ReceiveBuffers", "Receive buffers (*ReceiveBuffers)", "*ReceiveBuffers", "text", null },
            new string[] { "Adv::*TransmitBuffers", "Transmit buffers (*TransmitBuffers)", "*TransmitBuffers", "text", null }
        },
        new string[][]
        {
            new string[] { "Power::AllowComputerToTurnOffDevice", "Allow turning off the device", "AllowComputerToTurnOffDevice", "combo", "Enabled,Disabled" },
            new string[] { "Power::DeviceSleepOnDisconnect", "Sleep on disconnect", "DeviceSleepOnDisconnect", "combo", "Enabled,Disabled" },
            new string[] { "Power::SelectiveSuspend", "Selective suspend", "SelectiveSuspend", "combo", "Enabled,Disabled" },
            new string[] { "Power::WakeOnMagicPacket", "Wake on magic packet", "WakeOnMagicPacket", "combo", "Enabled,Disabled" },
            new string[] { "Power::WakeOnPattern", "Wake on pattern", "WakeOnPattern", "combo", "Enabled,Disabled" }
        },
        new string[][]
        {
            new string[] { "Afd::DefaultReceiveWindow", "Default receive window", "DefaultReceiveWindow", "text", null },
            new string[] { "Afd::DefaultSendWindow", "Default send window", "DefaultSendWindow", "text", null },
            new string[] { "Afd::FastSendDatagramThreshold", "Fast send datagram threshold", "FastSendDatagramThreshold", "text", null },
            new string[] { "Afd::IgnorePushBitOnReceives", "Ignore push bit on receives", "IgnorePushBitOnReceives", "combo", "0,1" }
        }
    };

    /// <summary>
    /// The path is in full-hive form, which both SplitHive and the "Registry::" provider prefix
    /// accept.
    /// </summary>
    public const string AfdKeyPath = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Services\\AFD\\Parameters";

    // Fills the adapter picker and builds every section's rows.
    public void InitializeAdapterPage()
    {
        try
        {
            // Only physical adapters are listed. A WMI failure is shown in the status line and the
            // page is still built.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\cimv2",
                "SELECT Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter=TRUE");
            foreach (ManagementObject adapter in searcher.Get()) AdpCombo.Items.Add(WmiString(adapter, "Name"));
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Adapter list failed: " + ex.Message;
        }
        // A placeholder keeps the picker from being empty when nothing was found or the query
        // failed.
        if (AdpCombo.Items.Count == 0) AdpCombo.Items.Add("(no adapters)");
        // Same order as AdpSectionRows and AdpSectionNames.
        StackPanel[] panels = new StackPanel[] { SecGlobal, SecRss, SecIface, SecAdv, SecPower, SecAfd };
        for (int i = 0; i < panels.Length; i++)
        {
            // Options are split on commas, so "1,2,4,8,16" gives five entries. Text rows get null.
            foreach (string[] row in AdpSectionRows[i])
                NewAdpRow(panels[i], row[1], row[0], row[3], row[4] == null ? null : row[4].Split(','));
        }
        GC.KeepAlive(this);
    }

    // Each section's query: ConvertTo-Json -Compress of its string-valued properties.
    public static string[] AdpQueries(string desc, string alias, string af, string keyPath)
    {
        // The Advanced names begin with "*" and are single-quoted before being handed to
        // Select-Object.
        List<string> adv = new List<string>();
        foreach (string[] row in AdpSectionRows[3]) adv.Add(PsQuote(row[2]));
        // Array order is the section index, because MapAdpSection maps output i onto
        // AdpSectionRows[i]. keyPath is used only by the Advanced query. desc, alias and af pick
        // the adapter where a section is per adapter.
        return new string[]
        {
            AdpQuery("Get-NetTCPSetting -SettingName Internet", AdpSectionRows[0]),
            RssQuery(desc),
            AdpQuery("Get-NetIPInterface -InterfaceAlias " + PsQuote(alias) + " -AddressFamily " + af, AdpSectionRows[2]),
            "& { ConvertTo-Json -Compress -InputObject (Get-ItemProperty -LiteralPath " + PsQuote("Registry::" + keyPath)
                + " -ErrorAction Stop | Select-Object -Property " + string.Join(",", adv.ToArray()) + ") }",
            AdpQuery("Get-NetAdapterPowerManagement -InterfaceDescription " + PsQuote(desc), AdpSectionRows[4]),
            AdpQuery("Get-ItemProperty -LiteralPath " + PsQuote("Registry::" + AfdKeyPath), AdpSectionRows[5])
        };
    }

    /// <summary>
    /// Wraps a cmdlet so it prints one compact JSON object with the rows' row[2] properties.
    /// -ErrorAction Stop makes a cmdlet error terminating, so the process exits non-zero and the
    /// section is reported as failed.
    /// </summary>
    public static string AdpQuery(string command, string[][] rows)
    {
        List<string> names = new List<string>();
        foreach (string[] row in rows) names.Add(row[2]);
        return "& { ConvertTo-Json -Compress -InputObject (" + command + " -ErrorAction Stop | Select-Object "
            + ComputedProps(names.ToArray()) + ") }";
    }

    /// <summary>
    /// Thread-pool body of an adapter load. Exactly one of s.Result or s.Err ends up set.
    /// AdpLoadApply is always posted back to the UI dispatcher, also after an exception.
    /// </summary>
    public static void AdpLoadWorker(object state)
    {
        AdpLoadState s = (AdpLoadState)state;
        try
        {
            string keyPath = null, alias = null;
            s.Host.ResolveAdpContext(s.Desc, ref keyPath, ref alias);
            AdpLoadResult r = new AdpLoadResult();
            r.Values = new Dictionary<string, string>();
            r.Failed = new List<string>();
            r.Alias = alias;
            r.AF = s.AF;
            string[] queries = AdpQueries(s.Desc, alias, s.AF, keyPath);
            // Sections run one after another. A failing section only adds its name to Failed. An
            // exception from context resolution or from starting PowerShell ends the whole load in
            // s.Err.
            for (int i = 0; i < queries.Length; i++)
            {
                string output = null, error = null;
                int code = RunPwshCode(queries[i], ref output, ref error);
                MapAdpSection(r, i, code, output);
            }
            s.Result = r;
        }
        catch (Exception ex)
        {
            s.Err = ex;
        }
        // Posted asynchronously, so this thread never waits for the UI.
        s.UiDisp.BeginInvoke((Action<AdpLoadState>)s.Host.AdpLoadApply, s);
    }

    // Maps section i's query result onto its row keys; a failed query lists the section in Failed.
    public static void MapAdpSection(AdpLoadResult r, int i, int code, string json)
    {
        try
        {
            // A non-zero exit, empty output, or output that is not a single JSON object (an array,
            // say) all land in the catch and mark the section failed.
            if (code != 0) throw new Exception("exit " + code);
            JObject values = JObject.Parse(json);
            foreach (string[] row in AdpSectionRows[i])
            {
                JToken value = values[row[2]];
                // A property missing from the reply leaves its row out of Values instead of
                // failing the section.
                if (value == null) continue;
                string text = value.ToString();
                // The boolean Enabled reads as "True" or "False" and is turned into the combo's
                // "Enable" or "Disable".
                if (row[0] == "Rss::Status") text = (text == "True") ? "Enable" : "Disable";
                r.Values[row[0]] = text;
            }
        }
        catch (Exception)
        {
            r.Failed.Add(AdpSectionNames[i]);
        }
    }

    // Runs "command -Property 'value' ..." for section i's filled rows.
    public string ApplyAdpCmdlet(int i, string command)
    {
        StringBuilder args = new StringBuilder();
        int count = 0;
        foreach (string[] row in AdpSectionRows[i])
        {
            string val = AdpText(row[0]);
            // Blank fields are left as they are on the system, not cleared.
            if (string.IsNullOrWhiteSpace(val)) continue;
            // Concatenating the bool gives " -Enabled:$True" or " -Enabled:$False", a switch value
            // rather than a quoted string.
            if (row[0] == "Rss::Status") args.Append(" -Enabled:$" + (val == "Enable"));
            else args.Append(" -" + row[2] + " " + PsQuote(val));
            count++;
        }
        GC.KeepAlive(this);
        // With nothing filled in, PowerShell is not started at all.
        if (count == 0) return AdpSectionNames[i] + ": nothing to apply.";
        string output = null, error = null;
        // The inner try/catch writes the error to stderr and exits 1, so a failed cmdlet reaches
        // the caller as an exception carrying its message.
        int code = RunPwshCode("& { try { " + command + args.ToString() + " -ErrorAction Stop; exit 0 } catch { Write-Error $_; exit 1 } }", ref output, ref error);
        if (code != 0) throw new Exception("exit " + code + ": " + error.Trim());
        return AdpSectionNames[i] + ": " + count + " settings applied.";
    }

    public string InvokeAdpApplyGlobal()
    {
        GetAdpContext();
        return ApplyAdpCmdlet(0, "Set-NetTCPSetting -SettingName Internet");
    }

    public string InvokeAdpApplyRss()
    {
        GetAdpContext();
        return ApplyAdpCmdlet(1, "Set-NetAdapterRss -InterfaceDescription " + PsQuote(AdpDesc));
    }

    public string InvokeAdpApplyInterface()
    {
        GetAdpContext();
        return ApplyAdpCmdlet(2, "Set-NetIPInterface -InterfaceAlias " + PsQuote(AdpAlias) + " -AddressFamily " + AdpAddressFamily);
    }

    public string InvokeAdpApplyAdv()
    {
        GetAdpContext();
        // Advanced values go straight into the adapter's registry key as REG_SZ strings rather
        // than through a cmdlet. Blank rows are skipped.
        int count = 0;
        foreach (string[] row in AdpSectionRows[3])
        {
            string val = AdpText(row[0]);
            if (string.IsNullOrWhiteSpace(val)) continue;
            RegWrite(AdpKeyPath, row[2], val.Trim(), "String");
            count++;
        }
        return "Advanced: " + count + " values written (restart the adapter to take effect).";
    }

    public string InvokeAdpApplyPower()
    {
        GetAdpContext();
        return ApplyAdpCmdlet(4, "Set-NetAdapterPowerManagement -InterfaceDescription " + PsQuote(AdpDesc));
    }

    public string InvokeAdpApplyAfd()
    {
        GetAdpContext();
        int count = 0;
        foreach (string[] row in AdpSectionRows[5])
        {
            string val = AdpText(row[0]);
            if (string.IsNullOrWhiteSpace(val)) continue;
            // Builds one tweak line, e.g. "HKEY_LOCAL_MACHINE\...\AFD\Parameters"
            // "DefaultReceiveWindow" 65536 DWord. The value is unquoted, so it has to be a single
            // token.
            ApplyRegTweakLine("\"" + AfdKeyPath + "\" \"" + row[2] + "\" " + val.Trim() + " DWord");
            count++;
        }
        return "AFD: " + count + " values written (reboot to take effect).";
    }

    // A single-quoted PowerShell literal.
    public static string PsQuote(string text)
    {
        // Inside single quotes PowerShell expands nothing. A quote is doubled, so it's becomes
        // 'it''s'.
        return "'" + text.Replace("'", "''") + "'";
    }

    // One command-line argument in double quotes (backslashes before a quote doubled).
    public static string QuoteArgument(string text)
    {
        // Backslashes directly before a quote are doubled and the quote is escaped, so a\"b
        // becomes a\\\"b.
        string escaped = Regex.Replace(text, "(\\\\*)\"", "$1$1\\\"");
        // Trailing backslashes are doubled so they don't escape the closing quote: C:\dir\ becomes
        // "C:\dir\\".
        return "\"" + Regex.Replace(escaped, "(\\\\+)$", "$1$1") + "\"";
    }

    /// <summary>
    /// Writes one value, creating the key if it is missing. kind is a RegistryValueKind name
    /// matched case-insensitively ("dword" works). An unknown name makes Enum.Parse throw after the
    /// key exists but before the value is written.
    /// </summary>
    public static void RegWrite(string keyPath, string name, string value, string kind)
    {
        RegistryKey root = null;
        string subPath = null;
        SplitHive(keyPath, ref root, ref subPath);
        RegistryKey key = root.CreateSubKey(subPath);
        try
        {
            key.SetValue(name, value, (RegistryValueKind)Enum.Parse(typeof(RegistryValueKind), kind, true));
        }
        finally
        {
            key.Close();
        }
    }

    // Writes the value and raises the parameter's "max" beside it when that is lower.
    public static void RegWriteMax(string keyPath, string name, string value)
    {
        // The value is written first and stays even if raising max afterwards fails.
        RegWrite(keyPath, name, value, "String");
        RegistryKey root = null;
        string subPath = null;
        SplitHive(keyPath, ref root, ref subPath);
        RegistryKey key = root.OpenSubKey(subPath, true);
        try
        {
            object max = key.GetValue("max");
            int current;
            // Only a numeric max is compared, and an absent or non-numeric max is left alone. For
            // example, max "1024" with value "2048" sets max to "2048". value must then parse as
            // an int.
            if (max != null && int.TryParse(max.ToString(), out current) && current < int.Parse(value))
                key.SetValue("max", value, RegistryValueKind.String);
        }
        finally
        {
            key.Close();
        }
    }
}
