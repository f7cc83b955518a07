using System;
using System.Diagnostics;
using System.Management;
using System.Text;
using System.Windows;
using System.Windows.Threading;

// Run state of one network command bundle, shared with its worker thread.
public class NetRunState
{
    /// <summary>
    /// Commands is set before the worker starts. Ok, Fail and Done are written by the worker and
    /// read on UI timer ticks.
    /// </summary>
    public string[] Commands;
    public int Ok, Fail;
    public bool Done;
}

// Gathers the lines a process writes to one of its streams.
public class PsCollector
{
    public StringBuilder Lines = new StringBuilder();

    public void OnData(object c0, DataReceivedEventArgs c1)
    {
        // Null Data marks the end of the stream.
        if (c1.Data == null) return;
        // Data events arrive on pool threads while Text may be read from another thread, so both
        // sides lock Lines.
        lock (Lines) Lines.AppendLine(c1.Data);
    }

    public string Text()
    {
        lock (Lines) return Lines.ToString();
    }
}

internal partial class App
{
    // OK button of the result dialog.
    public static char[] DialogButtonTemplateXaml = (
        "<ControlTemplate xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
        "<Border CornerRadius=\"10\" Background=\"#14B8A6\">" +
        "<ContentPresenter HorizontalAlignment=\"Center\" VerticalAlignment=\"Center\" TextElement.Foreground=\"#0D0E12\"/>" +
        "</Border></ControlTemplate>").ToCharArray();

    public static ManagementObject GetWmiInstance(string className)
    {
        return GetWmiInstance(className, null);
    }

    // First instance of a root\cimv2 class (matching the condition, when given), or null.
    public static ManagementObject GetWmiInstance(string className, string condition)
    {
        // condition is inserted as raw WQL after WHERE.
        string query = "SELECT * FROM " + className;
        if (condition != null) query += " WHERE " + condition;
        // Returns inside the loop, so only the first instance is read. An empty result falls
        // through to null.
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\cimv2", query))
        using (ManagementObjectCollection instances = searcher.Get())
            foreach (ManagementObject instance in instances) return instance;
        return null;
    }

    public static string WmiString(ManagementObject instance, string propertyName)
    {
        // A null instance or a missing value gives "", never null.
        object value = (instance == null) ? null : instance[propertyName];
        return (value == null) ? "" : value.ToString();
    }

    // The network page's command bundles, built once by key.
    public string[] CmdBundle(string key)
    {
        string[] cmds;
        if (CmdBundleCache.TryGetValue(key, out cmds)) return cmds;
        // Any key other than Sd, Id or Mk yields the reset bundle, which is how "Rd" gets the last
        // branch.
        if (key == "Sd") cmds = new string[] { "ipconfig /flushdns", "arp -d *", "nbtstat -R", "nbtstat -RR" };
        else if (key == "Id") cmds = new string[] { "ipconfig /release", "ipconfig /renew", "ipconfig /registerdns" };
        else if (key == "Mk") cmds = new string[] {
            "netsh int tcp set global autotuninglevel=normal",
            "netsh int tcp set global rss=enabled",
            "netsh int tcp set global ecncapability=disabled",
            "netsh int tcp set global timestamps=disabled",
            "netsh int tcp set global initialRto=2000" };
        else cmds = new string[] { "netsh winsock reset", "netsh int ip reset", "netsh int ipv6 reset", "ipconfig /flushdns" };
        // Cached, so later runs of the same key reuse the same array.
        CmdBundleCache[key] = cmds;
        return cmds;
    }

    public void OnNetButton1(object c0, RoutedEventArgs c1)
    {
        StartNetBundle(ref SdState, ref SdTimer, OnSdTick, "Sd", "Flushing DNS, ARP and NetBIOS caches...");
    }

    public void OnNetButton2(object c0, RoutedEventArgs c1)
    {
        StartNetBundle(ref IdState, ref IdTimer, OnIdTick, "Id", "Releasing and renewing the IP address...");
    }

    public void OnNetButton3(object c0, RoutedEventArgs c1)
    {
        StartNetBundle(ref MkState, ref MkTimer, OnMkTick, "Mk", "Applying TCP settings...");
    }

    public void OnNetButton4(object c0, RoutedEventArgs c1)
    {
        StartNetBundle(ref RdState, ref RdTimer, OnRdTick, "Rd", "Resetting Winsock and the IP stack...");
    }

    // Starts a bundle off the UI thread, unless it is still running.
    public void StartNetBundle(ref NetRunState state, ref DispatcherTimer timer, EventHandler tick, string key, string status)
    {
        // An enabled timer means the bundle is still in flight, and a second click is ignored.
        if (timer != null && timer.IsEnabled) return;
        StartCmdsFlow(ref state, ref timer, tick, CmdBundle(key));
        NetworkPageStatus.Text = status;
        GC.KeepAlive(this);
    }

    public void OnSdTick(object c0, EventArgs c1)
    {
        FinishCmdsFlow(SdState, SdTimer, "DNS FLUSH", null, ref SdMessage);
    }

    public void OnIdTick(object c0, EventArgs c1)
    {
        FinishCmdsFlow(IdState, IdTimer, "IP RENEW", null, ref IdMessage);
    }

    public void OnMkTick(object c0, EventArgs c1)
    {
        FinishCmdsFlow(MkState, MkTimer, "TCP SETTINGS", "Some settings need administrator rights.", ref MkMessage);
    }

    public void OnRdTick(object c0, EventArgs c1)
    {
        FinishCmdsFlow(RdState, RdTimer, "NETWORK RESET", "Restart Windows to complete the reset.", ref RdMessage);
    }

    // Once the bundle is done: stops its timer, reports the outcome and shows it in the result dialog.
    public void FinishCmdsFlow(NetRunState state, DispatcherTimer timer, string title, string note, ref string message)
    {
        // Called on every tick. Nothing happens until the worker sets Done.
        if (!state.Done) return;
        // Stopped before ShowDialog, whose nested message loop would otherwise keep ticking and
        // open the dialog again.
        timer.Stop();
        // E.g. "DNS FLUSH: 3 commands succeeded, 1 failed." for the four-command Sd bundle.
        message = title + ": " + state.Ok + " commands succeeded, " + state.Fail + " failed.";
        NetworkPageStatus.Text = message;
        BuildResultDialog(title, message, note, 0).ShowDialog();
        GC.KeepAlive(this);
    }

    public void OnDialogOkClick(object c0, RoutedEventArgs c1)
    {
        // Closes the window holding the clicked button, not the main window.
        Window.GetWindow((DependencyObject)c0).Close();
    }
}
