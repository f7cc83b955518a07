using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Management;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;

internal partial class App
{
    // The app's window.
    public Window window;
    // Rounded root container that clips the entire app to a rounded rectangle.
    public Border RootBorder;
    // Background and loader videos plus their GIF fallback images.
    public MediaElement BackgroundVideo, LoaderVideo;
    public Image BackgroundGif, LoaderBgGif, TitleIcon, SidebarLogo;
    // Titlebar/window control buttons and the left sidebar navigation buttons.
    public Grid TitleBar;
    public Button MinimizeButton, CloseButton, NavOverview, NavNetwork, NavSettings, NavAdapter, RefreshButton;
    // One full-size FrameworkElement per app section; only the active page is visible.
    public FrameworkElement PageOverview, PageNetwork, PageSettings, PageAdapter;
    // false = default 1120x700 size; true = filled to the work area.
    public bool IsFilledToWorkArea = true;

    // Live system readout widgets on the Overview page (refreshed by UpdateSystemSnapshot).
    public TextBlock ComputerNameText, CpuLoadText, CpuNameText, MemoryText, MemoryDetailText,
        UptimeText, BootTimeText, DetailComputer, DetailWindows, DetailProcessor, DetailGraphics,
        NetAdapterName, NetIPv4, NetMac, DriveText;

    // Network page: command buttons plus the latest status line.
    public Button NetButton1, NetButton2, NetButton3, NetButton4;
    public TextBlock NetworkPageStatus;

    // Settings page: system tool launchers and tweak buttons.
    public Button OpenSystemPropertiesButton, OpenGpeditButton, OpenControlPanelButton,
        OpenChrisTitusButton, OpenTCPOptimizerButton, AutoCitizenFxButton;
    public Button AutoSystemIniButton;
    // Settings page: toggles a 0.5 ms global timer resolution kept by a boot task.
    public Button TimerResolutionButton;
    public TextBlock SettingsPageStatus;

    // Adapter page: adapter picker, loader and per-section apply buttons.
    public ComboBox AdpCombo;
    public Button AdpLoadButton, AdpRestartButton, AdpApplyAllButton;
    public TextBlock AdapterPageStatus;
    public StackPanel SecGlobal, SecRss, SecIface, SecAdv, SecPower;
    public Button AdpApplyGlobal, AdpApplyRss, AdpApplyInterface, AdpApplyAdv, AdpApplyPower, AdpApplyTweaks;
    public Button AdpRssEnableButton, AdpRssUnlockButton;
    // AFD section of the adapter page.
    public StackPanel SecAfd;

    // Startup license loader overlay (key entry, progress bar, status line).
    public FrameworkElement LoaderOverlay, LoaderProgressFill;
    public Border LoaderCard;
    public Image LoaderBrandLogo;
    public TextBox LoaderKeyBox;
    public Button LoaderEnterButton;
    public TextBlock LoaderStatusText;

    // Playback state for the GIF fallback (activated only if an
    // embedded video fails to open).
    public DispatcherTimer GifTimer;
    public BitmapSource[] GifFrames;
    public int GifFrameIndex;

    // Flipped true after the first video playback failure so
    // OnMediaFailed runs the fallback logic exactly once.
    public bool VideoFailed, TrayBalloonShown;
    public System.Windows.Forms.NotifyIcon TrayNotify;

    public BgServer bg;
    public Thread bgThread;

    // Network page state: run state, poll timer and result message per command button.
    public NetRunState SdState;
    public DispatcherTimer SdTimer;
    public string SdMessage = "";

    public NetRunState IdState;
    public DispatcherTimer IdTimer;
    public string IdMessage = "";

    public NetRunState MkState;
    public DispatcherTimer MkTimer;
    public string MkMessage = "";

    public NetRunState RdState;
    public DispatcherTimer RdTimer;
    public string RdMessage = "";

    // Timer-resolution boot task name and script location.
    public string TimerResTaskName = "MELVOLOR_TimerResolution";
    public string TimerResDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MELVOLOR");
    public string TimerResScript;
    public bool TimerResActive;

    // Adapter page state: control map (key -> TextBox/ComboBox) filled by NewAdpRow.
    public Dictionary<string, object> AdpCtl = new Dictionary<string, object>();
    public string AdpKeyPath;
    public string AdpDesc = "";
    public string AdpAlias = "";
    public string AdpAddressFamily = "IPv4";

    // License-server settings for the loader.
    public string KaName      = "Default";
    public string KaOwner     = "YOUR_OWNER_ID";
    public string KaVersion   = "1.0";
    public string KaHost      = "keyauth.win";
    public string[] KaFallbacks = new string[] { "104.26.0.5", "104.26.1.5", "172.67.72.57" };

    // Loader license-check state.
    public bool   LoaderCheckRunning;
    public KaState LoaderCheckState;
    public DispatcherTimer LoaderCheckTimer;

    public Dictionary<string, string[]> CmdBundleCache = new Dictionary<string, string[]>();

    // Sets the global timer resolution (in 100 ns units).
    [DllImport("ntdll.dll")]
    public static extern int NtSetTimerResolution(uint desiredResolution, byte setResolution, ref uint currentResolution);

    // Confines the cursor to a rectangle; IntPtr.Zero releases it.
    [DllImport("user32.dll")]
    public static extern bool ClipCursor(IntPtr lpRect);

    public App()
    {
        TimerResScript = Path.Combine(TimerResDir, "timer-res.ps1");
        // MELVOLOR_LICENSE_SERVER=host:port points the licence check at that server alone.
        string licenseServer = Environment.GetEnvironmentVariable("MELVOLOR_LICENSE_SERVER");
        // Setting the variable as host:port points the check at that server and clears the
        // fallback list.
        if (!string.IsNullOrEmpty(licenseServer)) { KaHost = licenseServer; KaFallbacks = new string[0]; }
    }

    public void NoOp()
    {
    }

    public static BitmapImage BitmapFromBytes(byte[] bytes, int decodePixelHeight)
    {
        BitmapImage image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes everything during EndInit, so the stream is no longer needed. Freeze
        // makes the image usable from any thread.
        image.CacheOption = BitmapCacheOption.OnLoad;
        // Only the height is set, so the width scales to keep the aspect ratio. Zero or a negative
        // value decodes at full size.
        if (decodePixelHeight > 0) image.DecodePixelHeight = decodePixelHeight;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    public void OnGifTick(object c0, EventArgs c1)
    {
        // GifFrames must be non-empty, because the modulo by its length would otherwise throw.
        // Both images always show the same frame.
        GifFrameIndex = (GifFrameIndex + 1) % GifFrames.Length;
        BackgroundGif.Source = GifFrames[GifFrameIndex];
        LoaderBgGif.Source = GifFrames[GifFrameIndex];
        GC.KeepAlive(this);
    }

    public void SetWindowFillWorkArea()
    {
        Rect work = SystemParameters.WorkArea;
        window.Left = work.Left;
        window.Top = work.Top;
        window.Width = work.Width;
        window.Height = work.Height;
        IsFilledToWorkArea = true;
    }

    public void SetWindowDefaultSize()
    {
        window.Width = 1120;
        window.Height = 700;
        // Centres within the work area. For example, a 1920x1040 work area gives Left 400 and Top
        // 170.
        window.Left = (SystemParameters.WorkArea.Width - 1120.0) * 0.5;
        window.Top = (SystemParameters.WorkArea.Height - 700.0) * 0.5;
        IsFilledToWorkArea = false;
    }

    public void UpdateRootClip()
    {
        // Before the first layout the size is 0, and a zero-size clip would hide everything. The
        // next SizeChanged applies the clip instead.
        if (RootBorder.ActualWidth <= 0 || RootBorder.ActualHeight <= 0) { GC.KeepAlive(this); return; }
        RootBorder.Clip = new RectangleGeometry(new Rect(0.0, 0.0, RootBorder.ActualWidth, RootBorder.ActualHeight), 14.0, 14.0);
        GC.KeepAlive(this);
    }

    public void OnRootBorderSizeChanged(object c0, SizeChangedEventArgs c1)
    {
        UpdateRootClip();
    }

    public void OnTitleBarDown(object c0, MouseButtonEventArgs e)
    {
        // A double-click toggles between the default size and the work-area fill. DragMove is only
        // called for the left button, since it throws when the left button is not pressed.
        if (e.ClickCount == 2)
        {
            if (IsFilledToWorkArea)
                SetWindowDefaultSize();
            else
                SetWindowFillWorkArea();
        }
        else if (e.ChangedButton == MouseButton.Left)
        {
            window.DragMove();
        }
        GC.KeepAlive(this);
    }

    // Nav-button "active" style; $hex in the XAML is replaced by the page accent.
    public Style NewNavActiveStyle(string hex)
    {
        // The placeholder is replaced textually, and a new Style is parsed on every call.
        Style st = (Style)XamlReader.Parse(new string(NavActiveStyleXaml).Replace("$hex", hex));
        GC.KeepAlive(this);
        return st;
    }

    public void SetPageAccent(string pageName)
    {
        // Walks the active page's visual tree and recolors cyan text and accent-filled
        // buttons to the page's own accent.
        string accent = AccentOf(pageName);
        // Unknown page names leave every colour unchanged.
        if (accent == null) { GC.KeepAlive(this); return; }
        SolidColorBrush accentBrush = (SolidColorBrush)new BrushConverter().ConvertFromString(accent);
        FrameworkElement panel = null;
        if (pageName == "Overview") panel = PageOverview;
        else if (pageName == "Network") panel = PageNetwork;
        else if (pageName == "Settings") panel = PageSettings;
        else if (pageName == "Adapter") panel = PageAdapter;
        if (panel == null) { GC.KeepAlive(this); return; }
        // Colours are compared rather than brush instances, so locally set brushes of the same
        // colour are recoloured too. If either resource is missing, that kind of recolouring is
        // skipped.
        SolidColorBrush fromCyan = window.TryFindResource("CyanBrush") as SolidColorBrush;
        SolidColorBrush fromTeal = window.TryFindResource("AccentSolidBrush") as SolidColorBrush;
        Stack<object> stack = new Stack<object>();
        stack.Push(panel);
        while (stack.Count > 0)
        {
            object node = stack.Pop();
            TextBlock text = node as TextBlock;
            if (text != null)
            {
                SolidColorBrush foreground = text.Foreground as SolidColorBrush;
                if (foreground != null && fromCyan != null && foreground.Color == fromCyan.Color) text.Foreground = accentBrush;
            }
            Button button = node as Button;
            if (button != null)
            {
                SolidColorBrush background = button.Background as SolidColorBrush;
                if (background != null && fromTeal != null && background.Color == fromTeal.Color) button.Background = accentBrush;
            }
            Visual visual = node as Visual;
            int count = VisualTreeHelper.GetChildrenCount(visual);
            int i = 0;
            while (i < count) { stack.Push(VisualTreeHelper.GetChild(visual, i)); i++; }
        }
        GC.KeepAlive(this);
    }

    public void SetActivePage(string pageName)
    {
        PageOverview.Visibility = Visibility.Collapsed;
        PageNetwork.Visibility = Visibility.Collapsed;
        PageSettings.Visibility = Visibility.Collapsed;
        PageAdapter.Visibility = Visibility.Collapsed;
        Style idle = (Style)window.FindResource("NavButton");
        NavOverview.Style = idle;
        NavNetwork.Style = idle;
        NavSettings.Style = idle;
        NavAdapter.Style = idle;
        // An unknown name leaves every page collapsed and every nav button idle.
        if (pageName == "Overview")
        {
            PageOverview.Visibility = Visibility.Visible;
            NavOverview.Style = NewNavActiveStyle(AccentOf("Overview"));
        }
        else if (pageName == "Network")
        {
            PageNetwork.Visibility = Visibility.Visible;
            NavNetwork.Style = NewNavActiveStyle(AccentOf("Network"));
        }
        else if (pageName == "Settings")
        {
            PageSettings.Visibility = Visibility.Visible;
            NavSettings.Style = NewNavActiveStyle(AccentOf("Settings"));
        }
        else if (pageName == "Adapter")
        {
            PageAdapter.Visibility = Visibility.Visible;
            NavAdapter.Style = NewNavActiveStyle(AccentOf("Adapter"));
        }
        // Each sidebar label keeps its own page accent, active or not.
        NavOverview.Foreground = (Brush)new BrushConverter().ConvertFromString(AccentOf("Overview"));
        NavNetwork.Foreground = (Brush)new BrushConverter().ConvertFromString(AccentOf("Network"));
        NavSettings.Foreground = (Brush)new BrushConverter().ConvertFromString(AccentOf("Settings"));
        NavAdapter.Foreground = (Brush)new BrushConverter().ConvertFromString(AccentOf("Adapter"));
        SetPageAccent(pageName);
    }

    public void UpdateSystemSnapshot()
    {
        try
        {
            ManagementObject os = GetWmiInstance("Win32_OperatingSystem");
            ManagementObject cpu = GetWmiInstance("Win32_Processor");
            // Only the first video controller is shown.
            ManagementObject gpu = GetWmiInstance("Win32_VideoController");
            string drivePath = Environment.GetEnvironmentVariable("SystemDrive");
            if (string.IsNullOrEmpty(drivePath)) drivePath = "C:";
            ManagementObject disk = GetWmiInstance("Win32_LogicalDisk", "DeviceID='" + drivePath + "'");
            ComputerNameText.Text = Environment.MachineName;
            DetailComputer.Text = Environment.MachineName + "  |  User: " + Environment.UserName;
            DetailWindows.Text = WmiString(os, "Caption");
            DetailProcessor.Text = WmiString(cpu, "Name");
            DetailGraphics.Text = (gpu != null) ? WmiString(gpu, "Name") : "Not detected";
            CpuLoadText.Text = WmiString(cpu, "LoadPercentage") + "%";
            CpuNameText.Text = WmiString(cpu, "Name");
            // WMI reports memory in KB, so dividing by 1048576 gives GB. For example, 16777216 KB
            // is 16.0 GB. InvariantCulture keeps '.' as the decimal mark.
            double total = Math.Round(Convert.ToDouble(os["TotalVisibleMemorySize"]) / 1048576.0, 1);
            double free = Math.Round(Convert.ToDouble(os["FreePhysicalMemory"]) / 1048576.0, 1);
            double used = Math.Round(total - free, 1);
            MemoryText.Text = used.ToString(System.Globalization.CultureInfo.InvariantCulture) + " GB";
            MemoryDetailText.Text = "of " + total.ToString(System.Globalization.CultureInfo.InvariantCulture) + " GB total";
            DateTime boot = ManagementDateTimeConverter.ToDateTime((string)os["LastBootUpTime"]);
            TimeSpan uptime = DateTime.Now - boot;
            // For example, "3d 4h 25m". Days are not capped, so long uptimes keep growing the
            // first number.
            UptimeText.Text = string.Format("{0}d {1}h {2}m", uptime.Days, uptime.Hours, uptime.Minutes);
            BootTimeText.Text = "Since " + boot.ToString("yyyy-MM-dd HH:mm");
            if (disk != null)
            {
                // Disk sizes are in bytes, and 1073741824 bytes is 1 GB.
                double freeGb = Math.Round(Convert.ToDouble(disk["FreeSpace"]) / 1073741824.0, 1);
                double sizeGb = Math.Round(Convert.ToDouble(disk["Size"]) / 1073741824.0, 1);
                DriveText.Text = "System drive (" + drivePath + "): "
                    + freeGb.ToString(System.Globalization.CultureInfo.InvariantCulture) + " GB free of "
                    + sizeGb.ToString(System.Globalization.CultureInfo.InvariantCulture) + " GB";
            }
            else
            {
                DriveText.Text = "System drive: unavailable";
            }

            // Active network adapter: the first IP-enabled adapter with a default gateway.
            ManagementObject primaryConfig = null;
            using (ManagementObjectSearcher netSearcher = new ManagementObjectSearcher(
                @"root\cimv2",
                "SELECT * FROM Win32_NetworkAdapterConfiguration WHERE IPEnabled=TRUE"))
            using (ManagementObjectCollection candidates = netSearcher.Get())
                foreach (ManagementObject candidate in candidates)
                {
                    // Takes the first adapter in WMI enumeration order that has a gateway. Others
                    // are ignored even if they also have one.
                    if (candidate["DefaultIPGateway"] != null) { primaryConfig = candidate; break; }
                }

            if (primaryConfig != null)
            {
                int nicIndex = Convert.ToInt32(primaryConfig["InterfaceIndex"]);
                string nicName = "";
                ManagementObject nicAdapter = GetWmiInstance("Win32_NetworkAdapter", "InterfaceIndex=" + nicIndex);
                if (nicAdapter != null && nicAdapter["NetConnectionID"] != null)
                    nicName = nicAdapter["NetConnectionID"].ToString();
                NetAdapterName.Text = "Network adapter: " + nicName;

                string ipv4 = "";
                string[] ips = primaryConfig["IPAddress"] as string[];
                if (ips != null)
                {
                    foreach (string ip in ips)
                    {
                        // IPv6 addresses use colons, so the first entry containing '.' is taken as
                        // the IPv4 address.
                        if (ip != null && ip.IndexOf('.') >= 0) { ipv4 = ip; break; }
                    }
                }
                NetIPv4.Text = "IPv4: " + ipv4;

                string mac = "";
                if (nicAdapter != null && nicAdapter["MACAddress"] != null)
                    mac = nicAdapter["MACAddress"].ToString().Replace(":", "-");
                NetMac.Text = "MAC: " + mac;
            }
            else
            {
                NetAdapterName.Text = "Network adapter: not connected";
                NetIPv4.Text = "IPv4: --";
                NetMac.Text = "MAC: --";
            }
        }
        catch (Exception ex)
        {
            // Any read error replaces only the drive line. Fields already set above keep their new
            // values.
            DriveText.Text = "Some details could not be read: " + ex.Message;
        }
        GC.KeepAlive(this);
    }
    public static int RunCmdCode(string line)
    {
        string output = null, error = null;
        // The /d switch skips the cmd AutoRun entries. cmd strips the outer quote pair and runs
        // the rest as one line. Output is discarded and only the exit code is returned.
        return RunHidden("cmd.exe", "/d /c \"" + line + "\"", ref output, ref error);
    }

    // Runs a program without a window and gathers both of its streams.
    public static int RunHidden(string fileName, string arguments, ref string output, ref string error)
    {
        ProcessStartInfo psi = new ProcessStartInfo(fileName);
        psi.Arguments = arguments;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        using (Process p = Process.Start(psi))
        {
            PsCollector coll = new PsCollector();
            PsCollector errColl = new PsCollector();
            p.OutputDataReceived += coll.OnData;
            p.ErrorDataReceived += errColl.OnData;
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
            p.WaitForExit();
            output = coll.Text();
            error = errColl.Text();
            return p.ExitCode;
        }
    }

    public void CmdsWorker(object obj)
    {
        NetRunState state = (NetRunState)obj;
        string[] cmds = state.Commands;
        int ok = 0, fail = 0;
        int i = 0;
        while (i < cmds.Length)
        {
            if (RunCmdCode(cmds[i]) == 0) ok++; else fail++;
            i++;
        }
        // Done is set after the counts, so a poller that sees Done finds them filled in. Commands
        // run one after another, and a non-zero exit only counts as a failure without stopping the
        // rest.
        state.Ok = ok;
        state.Fail = fail;
        state.Done = true;
        GC.KeepAlive(this);
    }

    public static void ApplyRegTweakLine(string line)
    {
        // Each token is either a quoted run or a bare run. Key and value name read only the quoted
        // group, so they must be quoted or they come out empty. Example line: "HKLM\Path\Key"
        // "Name" 1 DWord.
        MatchCollection ms = Regex.Matches(line, "\"([^\"]*)\"|([^\\s\"]+)");
        if (ms.Count < 4) throw new Exception("bad Set-RegTweak line");
        string key = ms[0].Groups[1].Value;
        string vname = ms[1].Groups[1].Value;
        string vdata = ms[2].Groups[1].Success ? ms[2].Groups[1].Value : ms[2].Groups[2].Value;
        string vtype = ms[3].Groups[1].Success ? ms[3].Groups[1].Value : ms[3].Groups[2].Value;
        RegistryKey rootKey = null;
        string subPath = null;
        SplitHive(key, ref rootKey, ref subPath);
        // CreateSubKey opens the key, or creates the path if it is missing.
        RegistryKey writeKey = rootKey.CreateSubKey(subPath);
        try
        {
            // DWord data goes through int.Parse, so values above 2147483647 or non-numeric data
            // throw. Any type other than DWord or QWord is written as a string.
            if (string.Equals(vtype, "DWord", StringComparison.OrdinalIgnoreCase))
                writeKey.SetValue(vname, int.Parse(vdata), RegistryValueKind.DWord);
            else if (string.Equals(vtype, "QWord", StringComparison.OrdinalIgnoreCase))
                writeKey.SetValue(vname, long.Parse(vdata), RegistryValueKind.QWord);
            else
                writeKey.SetValue(vname, vdata, RegistryValueKind.String);
        }
        finally
        {
            writeKey.Close();
        }
    }

    public Window BuildResultDialog(string title, string msg, string note, double titleTopMargin)
    {
        Window dw = new Window();
        dw.Title = "MELVOLOR PROJECT";
        dw.Width = 420;
        dw.SizeToContent = SizeToContent.Height;
        dw.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        // The owner keeps the dialog above the main window and closes it along with it.
        dw.Owner = window;
        // AllowsTransparency requires WindowStyle None, and WPF throws otherwise, so this order
        // must stay.
        dw.WindowStyle = WindowStyle.None;
        dw.ResizeMode = ResizeMode.NoResize;
        dw.Background = Brushes.Transparent;
        dw.AllowsTransparency = true;

        StackPanel panel = new StackPanel();
        Border card = new Border();
        card.CornerRadius = new CornerRadius(18);
        card.Background = (Brush)new BrushConverter().ConvertFromString("#F20D0E12");
        card.BorderBrush = (Brush)new BrushConverter().ConvertFromString("#40FFFFFF");
        card.BorderThickness = new Thickness(1);
        card.Padding = new Thickness(28, 24, 28, 22);
        DropShadowEffect shadow = new DropShadowEffect();
        shadow.BlurRadius = 36;
        shadow.ShadowDepth = 8;
        shadow.Opacity = 0.70;
        card.Effect = shadow;

        TextBlock titleText = new TextBlock();
        titleText.Text = title;
        titleText.FontSize = 10;
        titleText.FontWeight = FontWeights.Bold;
        titleText.Foreground = (Brush)new BrushConverter().ConvertFromString("#8B8994");
        titleText.HorizontalAlignment = HorizontalAlignment.Center;
        titleText.Margin = new Thickness(0, titleTopMargin, 0, 0);

        TextBlock msgText = new TextBlock();
        msgText.Text = msg;
        msgText.FontSize = 13;
        msgText.FontWeight = FontWeights.Bold;
        msgText.Foreground = (Brush)new BrushConverter().ConvertFromString("#F2F1F6");
        msgText.HorizontalAlignment = HorizontalAlignment.Center;
        msgText.TextAlignment = TextAlignment.Center;
        msgText.TextWrapping = TextWrapping.Wrap;
        msgText.Margin = new Thickness(0, 8, 0, 0);

        Button okButton = new Button();
        okButton.Content = "OK";
        okButton.Width = 150;
        okButton.Height = 40;
        okButton.FontSize = 12;
        okButton.FontWeight = FontWeights.Bold;
        okButton.Cursor = Cursors.Hand;
        okButton.Margin = new Thickness(0, 20, 0, 0);
        okButton.Template = (ControlTemplate)XamlReader.Parse(new string(DialogButtonTemplateXaml));
        okButton.Click += OnDialogOkClick;

        panel.Children.Add(titleText);
        panel.Children.Add(msgText);
        // A null note omits that line. An empty string still adds an empty line.
        if (note != null)
        {
            TextBlock noteText = new TextBlock();
            noteText.Text = note;
            noteText.FontSize = 9;
            noteText.Foreground = (Brush)new BrushConverter().ConvertFromString("#8B8994");
            noteText.HorizontalAlignment = HorizontalAlignment.Center;
            noteText.Margin = new Thickness(0, 10, 0, 0);
            panel.Children.Add(noteText);
        }
        panel.Children.Add(okButton);
        card.Child = panel;
        dw.Content = card;
        GC.KeepAlive(this);
        return dw;
    }

    public void StartCmdsFlow(ref NetRunState state, ref DispatcherTimer timer, EventHandler tick, string[] cmds)
    {
        // Replaces the caller's state and timer through ref. The tick handler is expected to poll
        // state.Done every 300 ms.
        state = new NetRunState();
        state.Commands = cmds;
        Thread worker = new Thread(CmdsWorker);
        worker.IsBackground = true;
        worker.Start(state);
        timer = new DispatcherTimer();
        timer.Interval = TimeSpan.FromMilliseconds(300);
        timer.Tick += tick;
        timer.Start();
        GC.KeepAlive(this);
    }

    public void OpenSystemTool(string fileName, string friendlyName)
    {
        try
        {
            Process.Start(fileName);
            SettingsPageStatus.Text = friendlyName + " opened.";
        }
        catch (Exception ex)
        {
            SettingsPageStatus.Text = friendlyName + " could not be opened: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void OnOpenSystemProperties(object c0, RoutedEventArgs c1)
    {
        OpenSystemTool("sysdm.cpl", "System Properties");
    }

    public void OnOpenGpedit(object c0, RoutedEventArgs c1)
    {
        OpenSystemTool("gpedit.msc", "Local Group Policy Editor");
    }

    public void OnOpenControlPanel(object c0, RoutedEventArgs c1)
    {
        OpenSystemTool("control.exe", "Control Panel");
    }

    public void OnOpenChrisTitus(object c0, RoutedEventArgs c1)
    {
        try
        {
            Process.Start("powershell.exe", "-NoExit -Command \"irm https://christitus.com/win | iex\"");
            SettingsPageStatus.Text = "Chris Titus WinUtil launched in a new window.";
        }
        catch (Exception ex)
        {
            SettingsPageStatus.Text = "Chris Titus WinUtil could not be launched: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public static void DecompressTcpOptimizer(string target)
    {
        MemoryStream mem = new MemoryStream(CompressedPayloadBytes(5));
        try
        {
            GZipStream gz = new GZipStream(mem, CompressionMode.Decompress);
            try
            {
                // FileMode.Create overwrites any existing file. The streams are closed in reverse
                // order of opening.
                FileStream fs = new FileStream(target, FileMode.Create, FileAccess.Write);
                try
                {
                    byte[] buf = new byte[65536];
                    int n;
                    while ((n = gz.Read(buf, 0, buf.Length)) > 0)
                        fs.Write(buf, 0, n);
                }
                finally { fs.Close(); }
            }
            finally { gz.Close(); }
        }
        finally { mem.Close(); }
    }

    public static string GetIniKey(string line)
    {
        // Returns the lower-case key of a "key = value" or "key value" line. For example, "
        // MaxFPS=60" gives "maxfps". Blank, comment and section lines, and a lone key with nothing
        // after it, give null.
        string t = line.Trim();
        if (t.Length == 0) return null;
        if (t.StartsWith("#") || t.StartsWith(";") || t.StartsWith("[")) return null;
        Match m = Regex.Match(t, "^(?<key>[A-Za-z0-9_.-]+)\\s*(?:=|\\s+)");
        if (!m.Success) return null;
        return m.Groups["key"].Value.ToLowerInvariant();
    }

    public void OnAutoCitizenFx(object c0, RoutedEventArgs c1)
    {
        InvokeAutoCitizenFxIni(c0);
    }

    public void OnAutoSystemIni(object c0, RoutedEventArgs c1)
    {
        InvokeAutoSystemIni(c0);
    }

    public void InvokeTimerResolutionToggle()
    {
        try
        {
            uint current = 0;
            if (!TimerResActive)
            {
                // ENABLE: request 0.5 ms (5000 x 100 ns), then register a boot task that
                // restores it at every startup.
                int st = NtSetTimerResolution(5000, 1, ref current);
                if (st != 0) { SettingsPageStatus.Text = string.Format("Timer resolution failed (NTSTATUS 0x{0:X8}).", st); return; }
                Directory.CreateDirectory(TimerResDir);
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(TimerResScript,
                    DecodeScript(TimerResScriptData),
                    new UTF8Encoding(false));
                // The task runs at startup as SYSTEM with the highest run level. The zero
                // execution limit lets it run indefinitely. -Force replaces any task with the same
                // name, so enabling twice re-registers it.
                string taskCmd =
                    "$action = New-ScheduledTaskAction -Execute 'powershell.exe' -Argument '-NoProfile -NonInteractive -WindowStyle Hidden -ExecutionPolicy Bypass -File \"" + TimerResScript + "\"'; " +
                    "$trigger = New-ScheduledTaskTrigger -AtStartup; " +
                    "$principal = New-ScheduledTaskPrincipal -UserId 'SYSTEM' -LogonType ServiceAccount -RunLevel Highest; " +
                    "$settings = New-ScheduledTaskSettingsSet -AllowStartIfOnBatteries -DontStopIfGoingOnBatteries -ExecutionTimeLimit ([TimeSpan]::Zero) -StartWhenAvailable; " +
                    "Register-ScheduledTask -TaskName '" + TimerResTaskName + "' -Action $action -Trigger $trigger -Principal $principal -Settings $settings -Force | Out-Null; " +
                    "Start-ScheduledTask -TaskName '" + TimerResTaskName + "'";
                string junkOut = null, junkErr = null;
                int regCode = RunPwshCode(taskCmd, ref junkOut, ref junkErr);
                if (regCode != 0) throw new Exception("scheduled task registration failed (exit " + regCode + ")");
                TimerResActive = true;
                TimerResolutionButton.Content = "DISABLE 0.5MS";
                SettingsPageStatus.Text = "Timer resolution locked at 0.5 ms - persists across restarts (task: " + TimerResTaskName + ").";
            }
            else
            {
                // DISABLE: remove the task and its script, then release our request.
                string junkOut = null, junkErr = null;
                // Each step swallows its own error and the exit code is ignored, so a missing task
                // or script still lets the in-process request be released.
                RunPwshCode(
                    "try { Stop-ScheduledTask -TaskName '" + TimerResTaskName + "' -ErrorAction SilentlyContinue } catch {}; " +
                    "try { Unregister-ScheduledTask -TaskName '" + TimerResTaskName + "' -Confirm:$false -ErrorAction SilentlyContinue } catch {}; " +
                    "try { Remove-Item -LiteralPath '" + TimerResScript + "' -Force -ErrorAction SilentlyContinue } catch {}",
                    ref junkOut, ref junkErr);
                NtSetTimerResolution(5000, 0, ref current);
                TimerResActive = false;
                TimerResolutionButton.Content = "TIMER RESOLUTION";
                SettingsPageStatus.Text = "Timer resolution removed - back to the Windows default.";
            }
        }
        catch (Exception ex)
        {
            SettingsPageStatus.Text = "Timer resolution failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void OnTimerResolution(object c0, RoutedEventArgs c1)
    {
        InvokeTimerResolutionToggle();
    }

    public void SetAdpStatus(string message)
    {
        AdapterPageStatus.Text = message;
        GC.KeepAlive(this);
    }

    public static TextBox AdpAsText(object c)
    {
        return c as TextBox;
    }

    public static ComboBox AdpAsCombo(object c)
    {
        return c as ComboBox;
    }

    public string AdpText(string key)
    {
        object c;
        // A missing key or an unsupported control reads as "", the same as a blank field.
        if (!AdpCtl.TryGetValue(key, out c) || c == null) { GC.KeepAlive(this); return ""; }
        TextBox t = c as TextBox;
        if (t != null) { string s = t.Text; GC.KeepAlive(this); return s; }
        ComboBox b = c as ComboBox;
        if (b != null) { string s = b.Text; GC.KeepAlive(this); return s; }
        GC.KeepAlive(this);
        return "";
    }

    public void AdpSetText(string key, string value)
    {
        object c;
        // Unknown keys are ignored, so loaded values without a matching row are dropped.
        if (AdpCtl.TryGetValue(key, out c) && c != null)
        {
            TextBox t = c as TextBox;
            if (t != null) { t.Text = value; GC.KeepAlive(this); return; }
            ComboBox b = c as ComboBox;
            if (b != null) { b.Text = value; GC.KeepAlive(this); return; }
        }
        GC.KeepAlive(this);
    }

    public void NewAdpRow(StackPanel parent, string labelText, string key, string kind, string[] options)
    {
        Grid g = new Grid();
        g.Margin = new Thickness(0, 0, 0, 6);
        ColumnDefinition c1 = new ColumnDefinition();
        c1.Width = new GridLength(215);
        ColumnDefinition c2 = new ColumnDefinition();
        c2.Width = new GridLength(1, GridUnitType.Star);
        g.ColumnDefinitions.Add(c1);
        g.ColumnDefinitions.Add(c2);
        TextBlock lbl = new TextBlock();
        lbl.Text = labelText;
        lbl.FontSize = 10.5;
        lbl.VerticalAlignment = VerticalAlignment.Center;
        lbl.Foreground = (Brush)window.FindResource("TextMutedBrush");
        g.Children.Add(lbl);
        Grid.SetColumn(lbl, 0);
        Control ctl;
        // "text" makes a TextBox and "comboE" an editable combo. Any other kind makes a read-only
        // combo.
        if (kind == "text")
        {
            TextBox tb = new TextBox();
            tb.Style = (Style)window.FindResource("GlassTextBox");
            tb.Height = 26;
            tb.VerticalContentAlignment = VerticalAlignment.Center;
            ctl = tb;
        }
        else
        {
            ComboBox cb = new ComboBox();
            cb.Style = (Style)window.FindResource("GlassCombo");
            cb.ItemContainerStyle = (Style)window.FindResource("GlassComboItem");
            cb.Height = 26;
            if (kind == "comboE") cb.IsEditable = true;
            if (options != null)
            {
                for (int i = 0; i < options.Length; i++)
                    cb.Items.Add(options[i]);
            }
            ctl = cb;
        }
        ctl.FontSize = 11;
        g.Children.Add(ctl);
        Grid.SetColumn(ctl, 1);
        parent.Children.Add(g);
        // Reusing a key replaces the map entry, but the earlier row stays in its parent.
        AdpCtl[key] = ctl;
        GC.KeepAlive(this);
    }

    public void ResolveAdpContext(string desc, ref string keyPath, ref string alias)
    {
        string escDesc = desc.Replace("'", "''");
        ManagementObject adapter = GetWmiInstance("Win32_NetworkAdapter", "Name='" + escDesc + "'");
        if (adapter == null) throw new Exception("Adapter not found (WMI).");
        int devId = Convert.ToInt32(adapter["DeviceID"]);
        // Class subkeys are four-digit instance numbers, so DeviceID 7 becomes ...\0007.
        keyPath = "HKEY_LOCAL_MACHINE\\SYSTEM\\CurrentControlSet\\Control\\Class\\{4D36E972-E325-11CE-BFC1-08002bE10318}\\" + devId.ToString("D4");
        object cid = adapter["NetConnectionID"];
        alias = (cid == null) ? "" : cid.ToString();
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Falls back to the typed text when nothing is selected. AdpDesc is only updated after
    /// resolution succeeds.
    /// </summary>
    public void GetAdpContext()
    {
        string sel = (string)AdpCombo.SelectedItem;
        if (string.IsNullOrWhiteSpace(sel)) sel = AdpCombo.Text;
        if (string.IsNullOrWhiteSpace(sel)) throw new Exception("Select an adapter first.");
        ResolveAdpContext(sel, ref AdpKeyPath, ref AdpAlias);
        AdpDesc = sel;
    }

    public void AdpLoadApply(AdpLoadState s)
    {
        try
        {
            // Runs on the UI thread. A worker error takes precedence over any partial result.
            if (s.Err != null) { SetAdpStatus("Load failed: " + s.Err.Message); return; }
            AdpLoadResult r = s.Result;
            if (r == null) { SetAdpStatus("Load failed (no data)."); return; }
            foreach (string key in r.Values.Keys)
                AdpSetText(key, r.Values[key]);
            string msg = "Loaded values for " + r.Alias + " (" + r.AF + ").";
            if (r.Failed.Count > 0)
                msg += " Could not read: " + string.Join(", ", r.Failed.ToArray());
            SetAdpStatus(msg);
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Load failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void BeginAdpLoad()
    {
        string sel = (string)AdpCombo.SelectedItem;
        if (string.IsNullOrWhiteSpace(sel)) sel = AdpCombo.Text;
        // "(no adapters)" is the placeholder item and is treated like an empty selection.
        if (string.IsNullOrWhiteSpace(sel) || sel == "(no adapters)")
        {
            AdapterPageStatus.Text = "Select an adapter first.";
            GC.KeepAlive(this);
            return;
        }
        AdapterPageStatus.Text = "Loading values...";
        GC.KeepAlive(this);
        AdpLoadState st = new AdpLoadState();
        st.Host = this;
        st.Desc = sel;
        st.AF = AdpAddressFamily;
        // Captured here on the UI thread so the pool worker can marshal its result back. Each
        // combo change queues another independent load.
        st.UiDisp = Dispatcher.CurrentDispatcher;
        ThreadPool.QueueUserWorkItem(AdpLoadWorker, st);
        GC.KeepAlive(this);
    }

    /// <summary>
    /// Builds Select-Object calculated properties that cast each value to string. For {"A","B"} it
    /// returns @{n='A';e={[string]$_.A}},@{n='B';e={[string]$_.B}}. An empty array leaves sb null,
    /// so callers must pass at least one name.
    /// </summary>
    public static string ComputedProps(string[] names)
    {
        StringBuilder sb = null;
        int i;
        for (i = 0; i < names.Length; i++)
        {
            string n = names[i];
            if (i > 0) sb.Append(","); else sb = new StringBuilder();
            sb.Append("@{n='");
            sb.Append(n);
            sb.Append("';e={[string]$_.");
            sb.Append(n);
            sb.Append("}}");
        }
        return sb.ToString();
    }

    /// <summary>
    /// The [string] casts make every JSON value a string. -Compress keeps the result on one line,
    /// and -ErrorAction Stop turns a missing adapter into an error instead of empty output.
    /// </summary>
    public static string RssQuery(string desc)
    {
        return "& { ConvertTo-Json -Compress -InputObject (Get-NetAdapterRss -InterfaceDescription " + PsQuote(desc) + " -ErrorAction Stop | Select-Object "
            + "@{n='Enabled';e={[string]$_.Enabled}},"
            + "@{n='NumberOfReceiveQueues';e={[string]$_.NumberOfReceiveQueues}},"
            + "@{n='Profile';e={[string]$_.Profile}},"
            + "@{n='BaseProcessorNumber';e={[string]$_.BaseProcessorNumber}},"
            + "@{n='MaxProcessorNumber';e={[string]$_.MaxProcessorNumber}},"
            + "@{n='MaxProcessors';e={[string]$_.MaxProcessors}}) }";
    }

    public void OnAdpLoad(object c0, RoutedEventArgs c1)
    {
        BeginAdpLoad();
    }

    public void OnAdpComboChanged(object c0, SelectionChangedEventArgs c1)
    {
        BeginAdpLoad();
    }

    public void OnAdpApplyGlobal(object c0, RoutedEventArgs c1)
    {
        try { SetAdpStatus(InvokeAdpApplyGlobal()); }
        catch (Exception ex) { AdapterPageStatus.Text = "Global failed: " + ex.Message; }
        GC.KeepAlive(this);
    }

    public void OnAdpApplyRss(object c0, RoutedEventArgs c1)
    {
        try { SetAdpStatus(InvokeAdpApplyRss()); }
        catch (Exception ex) { AdapterPageStatus.Text = "RSS failed: " + ex.Message; }
        GC.KeepAlive(this);
    }

    public void OnAdpApplyInterface(object c0, RoutedEventArgs c1)
    {
        try { SetAdpStatus(InvokeAdpApplyInterface()); }
        catch (Exception ex) { AdapterPageStatus.Text = "Interface failed: " + ex.Message; }
        GC.KeepAlive(this);
    }

    public void OnAdpApplyAdv(object c0, RoutedEventArgs c1)
    {
        try { SetAdpStatus(InvokeAdpApplyAdv()); }
        catch (Exception ex) { AdapterPageStatus.Text = "Advanced failed: " + ex.Message; }
        GC.KeepAlive(this);
    }

    public void OnAdpApplyPower(object c0, RoutedEventArgs c1)
    {
        try { SetAdpStatus(InvokeAdpApplyPower()); }
        catch (Exception ex) { AdapterPageStatus.Text = "Power failed: " + ex.Message; }
        GC.KeepAlive(this);
    }

    public void OnAdpApplyAfd(object c0, RoutedEventArgs c1)
    {
        try { SetAdpStatus(InvokeAdpApplyAfd()); }
        catch (Exception ex) { AdapterPageStatus.Text = "AFD failed: " + ex.Message; }
        GC.KeepAlive(this);
    }

    public void OnAdpRestart(object c0, RoutedEventArgs c1)
    {
        try
        {
            GetAdpContext();
            string junkOut = null, junkErr = null;
            // The script block maps success to exit 0 and any error to exit 1, so the exit code
            // alone carries the result.
            int code = RunPwshCode("& { try { Restart-NetAdapter -InterfaceDescription " + PsQuote(AdpDesc) + " -ErrorAction Stop; exit 0 } catch { exit 1 } }", ref junkOut, ref junkErr);
            if (code != 0) throw new Exception("Restart-NetAdapter failed (exit " + code + ")");
            SetAdpStatus("Restarting adapter " + AdpAlias + "...");
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Restart failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void OnAdpRssEnable(object c0, RoutedEventArgs c1)
    {
        try
        {
            GetAdpContext();
            // Creating the *RSS Ndi parameter with a 0/1 enum and a default of 1 exposes the RSS
            // option in the driver's parameter list. The driver only reads it after a restart.
            string rssRoot = AdpKeyPath + "\\Ndi\\Params\\*RSS";
            RegWrite(rssRoot, "ParamDesc", "Receive Side Scaling", "String");
            RegWrite(rssRoot, "default", "1", "String");
            RegWrite(rssRoot, "type", "enum", "String");
            RegWrite(rssRoot + "\\Enum", "0", "Disabled", "String");
            RegWrite(rssRoot + "\\Enum", "1", "Enabled", "String");
            SetAdpStatus("RSS support parameters created. Restart the adapter (or reboot) to take effect.");
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Enable RSS failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void OnAdpRssUnlock(object c0, RoutedEventArgs c1)
    {
        try
        {
            GetAdpContext();
            string[][] mappings = new string[][]
            {
                new string[] { "Rss::Base", "BaseProcessorNumber" },
                new string[] { "Rss::Max", "MaxProcessorNumber" },
                new string[] { "Rss::Profile", "Profile" },
                new string[] { "Rss::MaxProcs", "MaxProcessors" }
            };
            StringBuilder ssb = new StringBuilder();
            // Only non-blank fields become cmdlet parameters. Blank ones leave that RSS setting as
            // it is.
            foreach (string[] m in mappings)
            {
                string val = AdpText(m[0]);
                if (!string.IsNullOrWhiteSpace(val)) { ssb.Append(" -" + m[1] + " " + PsQuote(val)); }
            }
            // Only the exact strings "Enable" and "Disable" change the enabled state. Any other
            // value leaves it untouched.
            string stv = AdpText("Rss::Status");
            if (stv == "Enable") ssb.Append(" -Enabled:$true");
            if (stv == "Disable") ssb.Append(" -Enabled:$false");
            string junkOut = null, junkErr = null;
            int code = RunPwshCode("& { try { Set-NetAdapterRss -InterfaceDescription " + PsQuote(AdpDesc) + ssb.ToString() + " -ErrorAction Stop; exit 0 } catch { exit 1 } }", ref junkOut, ref junkErr);
            if (code != 0) throw new Exception("Set-NetAdapterRss failed (exit " + code + ")");
            // The queue count is written to the registry default rather than passed to the cmdlet.
            // This happens only after Set-NetAdapterRss succeeds.
            string qv = AdpText("Rss::Queues");
            if (!string.IsNullOrWhiteSpace(qv))
            {
                RegWriteMax(AdpKeyPath + "\\Ndi\\Params\\*NumRssQueues", "default", qv);
            }
            SetAdpStatus("RSS queues unlocked (no-queue apply + registry default written).");
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Unlock failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void OnAdpApplyAll(object c0, RoutedEventArgs c1)
    {
        try
        {
            // Sections run in this order, and the first exception stops the rest. Sections applied
            // before the failure stay applied, but their messages are not shown.
            List<string> outs = new List<string>();
            outs.Add(InvokeAdpApplyGlobal());
            outs.Add(InvokeAdpApplyRss());
            outs.Add(InvokeAdpApplyPower());
            outs.Add(InvokeAdpApplyInterface());
            outs.Add(InvokeAdpApplyAdv());
            SetAdpStatus(string.Join("  |  ", outs.ToArray()));
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Apply All failed: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void LaunchClassicTweaker()
    {
        try
        {
            // A fixed name in the temp folder, overwritten on every launch.
            string path = Path.Combine(Path.GetTempPath(), "MELVOLOR-AdapterTweaker.ps1");
            File.WriteAllBytes(path, CompressedPayloadBytes(8));
            Process.Start("powershell.exe", "-NoProfile -ExecutionPolicy Bypass -File " + QuoteArgument(path));
            SetAdpStatus("Classic adapter tweaker launched in a new window.");
        }
        catch (Exception ex)
        {
            AdapterPageStatus.Text = "Classic adapter tweaker could not be launched: " + ex.Message;
        }
        GC.KeepAlive(this);
    }

    public void OnNavAdapterDown(object c0, MouseButtonEventArgs e)
    {
        if (e.ClickCount == 2) LaunchClassicTweaker();
    }

    public void OnTrayShow(object c0, EventArgs c1)
    {
        ShowWindowFromTray();
    }

    public void OnTrayExit(object c0, EventArgs c1)
    {
        ExitAppFromTray();
    }

    public void OnTrayDoubleClick(object c0, EventArgs c1)
    {
        ShowWindowFromTray();
    }

    public static string Md5Hex(string s)
    {
        using (MD5 md5 = MD5.Create())
        {
            byte[] bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            // Lower-case hex, 32 characters for the 16-byte digest.
            foreach (byte b in bytes) sb.Append(b.ToString("x2"));
            return sb.ToString();
        }
    }

    // SHA256 SPKI pins accepted for the license server's certificate chain.
    public static string[] KaPins()
    {
        return new string[] {
            "e8892b61af3d449c9db0df037fd1edafecb01ff7d5fae2f14a719a3349e59c79",
            "b959f28ecf22f086d33748ff761418ba82d85587e121ad1b733841b7648fe064",
            "a3c8265a8ea14cd03563fc9b23c83aae56f34f560494c6388afacb6e38397f21",
            "f901edd23d48801afcf02b22486d7deca46c6c0969ad00e885cbe87b565ae396",
            "f4593a1e07cc9cceffbed9c11dc5218356f7814d9b22949de745e629990c6c60"
        };
    }

    /// <summary>
    /// Hashes only the key's encoded value, not the full SubjectPublicKeyInfo with its algorithm
    /// identifier, so a pin must be computed the same way to match. The result is 64 lower-case hex
    /// characters, the same form as the KaPins entries.
    /// </summary>
    public static string SpkiPinHex(X509Certificate2 c)
    {
        byte[] pub = c.PublicKey.EncodedKeyValue.RawData;
        using (SHA256 sha = SHA256.Create())
        {
            byte[] hashBytes = sha.ComputeHash(pub);
            StringBuilder sb = new StringBuilder(hashBytes.Length * 2);
            foreach (byte b in hashBytes)
            {
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Returns the 32-byte SHA-256 of "material|tag|salt", with the salt written as eight
    /// lower-case hex digits. Changing the salt, the separator or the format changes every derived
    /// value, so anything derived earlier would no longer match.
    /// </summary>
    public static byte[] SaveDerive(string material, string tag)
    {
        // The salt value is part of the derivation contract and must stay fixed.
        uint saveSalt = 345791736u;
        string payload = material + "|" + tag + "|" + saveSalt.ToString("x8");
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(Encoding.UTF8.GetBytes(payload));
        }
    }

    public void SetLoaderProgress(double fraction)
    {
        double fullWidth;
        Border track = LoaderProgressFill.Parent as Border;
        // Before the track is laid out its width is 0, so 408 is used instead. Example: 0.45 of
        // 408 gives 183.6. The fraction is effectively clamped to 0..1.
        if (track != null) fullWidth = track.ActualWidth; else fullWidth = 408.0;
        if (fullWidth <= 0) fullWidth = 408.0;
        double w = Math.Max(0.0, Math.Min(fullWidth, fullWidth * fraction));
        LoaderProgressFill.Width = w;
        GC.KeepAlive(this);
    }

    public void StartLoaderKeyCheck(string key)
    {
        KaState s = new KaState();
        s.Key = key;
        s.Name = KaName;
        s.OwnerId = KaOwner;
        s.Version = KaVersion;
        s.Fallbacks = KaFallbacks;
        s.Done = false;
        LoaderCheckState = s;
        // Runs as a background thread so a pending check does not keep the process alive on exit.
        // The UI polls the state every 150 ms instead of being called back.
        Thread worker = new Thread((ParameterizedThreadStart)KaWorker);
        worker.IsBackground = true;
        worker.Start(s);
        // Must be set before returning, because InvokeLoaderUnlock's finally block reads it to
        // decide the button state.
        LoaderCheckRunning = true;
        LoaderCheckTimer = new DispatcherTimer();
        LoaderCheckTimer.Interval = TimeSpan.FromMilliseconds(150);
        LoaderCheckTimer.Tick += OnLoaderTick;
        LoaderCheckTimer.Start();
        GC.KeepAlive(this);
    }

    public void OnLoaderTick(object c0, EventArgs c1)
    {
        KaState s = LoaderCheckState;
        if (s == null) { GC.KeepAlive(this); return; }
        if (!s.Done)
        {
            if (s.Phase == "license")
            {
                SetLoaderProgress(0.45);
                LoaderStatusText.Text = "VERIFYING LICENSE";
            }
            GC.KeepAlive(this);
            return;
        }
        // The timer is stopped first, so no further tick handles an already finished state.
        LoaderCheckTimer.Stop();
        LoaderCheckRunning = false;
        if (s.Valid)
        {
            LoaderStatusText.Text = "LICENSE ACCEPTED. LOADING MELVOLOR";
            double[] steps = new double[] { 0.6, 0.85, 1.0 };
            for (int i = 0; i < steps.Length; i++)
            {
                SetLoaderProgress(steps[i]);
                // Invoking an empty action at Render priority lets queued layout and rendering run
                // first. Each progress step is therefore drawn before the thread sleeps.
                window.Dispatcher.Invoke(DispatcherPriority.Render, (Action)NoOp);
                Thread.Sleep(120);
            }
            LoaderStatusText.Text = "WELCOME.";
            Thread.Sleep(250);
            LoaderOverlay.Visibility = Visibility.Collapsed;
            window.Dispatcher.Invoke(DispatcherPriority.Render, (Action)NoOp);
        }
        else
        {
            SetLoaderProgress(0.0);
            // On failure the worker must set Message, since it is upper-cased here without a null
            // check.
            LoaderStatusText.Text = s.Message.ToUpper();
            LoaderEnterButton.IsEnabled = true;
            LoaderKeyBox.SelectAll();
            LoaderKeyBox.Focus();
        }
        GC.KeepAlive(this);
    }

    public void InvokeLoaderUnlock()
    {
        // Ignores repeated Enter presses while a check is in flight.
        if (LoaderCheckRunning) return;
        string key = LoaderKeyBox.Text;
        if (string.IsNullOrWhiteSpace(key))
        {
            SetLoaderProgress(0.0);
            LoaderStatusText.Text = "ENTER YOUR LICENSE KEY TO CONTINUE";
            LoaderKeyBox.SelectAll();
            LoaderKeyBox.Focus();
            GC.KeepAlive(this);
            return;
        }
        try
        {
            LoaderStatusText.Text = "AUTHENTICATING LICENSE";
            LoaderEnterButton.IsEnabled = false;
            SetLoaderProgress(0.15);
            window.Dispatcher.Invoke(DispatcherPriority.Render, (Action)NoOp);
            StartLoaderKeyCheck(key.Trim());
        }
        finally
        {
            // Re-enables the button only if the check never started, for example when
            // StartLoaderKeyCheck threw. Otherwise OnLoaderTick re-enables it after a rejected
            // key.
            if (!LoaderCheckRunning) LoaderEnterButton.IsEnabled = true;
        }
        GC.KeepAlive(this);
    }

    public void OnLoaderEnter(object c0, RoutedEventArgs c1)
    {
        InvokeLoaderUnlock();
    }

    public void OnLoaderKeyDown(object c0, KeyEventArgs e)
    {
        if (e.Key == Key.Return) InvokeLoaderUnlock();
    }

    public void OnBackgroundMediaEnded(object c0, RoutedEventArgs c1)
    {
        // Rewinding and playing again makes the video loop.
        BackgroundVideo.Position = TimeSpan.Zero;
        BackgroundVideo.Play();
        GC.KeepAlive(this);
    }

    public void OnLoaderMediaEnded(object c0, RoutedEventArgs c1)
    {
        LoaderVideo.Position = TimeSpan.Zero;
        LoaderVideo.Play();
        GC.KeepAlive(this);
    }

    public void OnMediaFailed(object c0, RoutedEventArgs c1)
    {
        // The fallback runs only once, even when both videos fail.
        if (VideoFailed) return;
        VideoFailed = true;
        BackgroundVideo.Visibility = Visibility.Collapsed;
        LoaderVideo.Visibility = Visibility.Collapsed;
        BackgroundGif.Visibility = Visibility.Visible;
        LoaderBgGif.Visibility = Visibility.Visible;
        InitializeBackgroundGifFallback();
    }

    public void OnWindowLoadedRootClip(object c0, RoutedEventArgs c1)
    {
        UpdateRootClip();
    }

    public void OnNavOverview(object c0, RoutedEventArgs c1)
    {
        SetActivePage("Overview");
    }

    public void OnNavNetwork(object c0, RoutedEventArgs c1)
    {
        SetActivePage("Network");
    }

    public void OnNavSettings(object c0, RoutedEventArgs c1)
    {
        SetActivePage("Settings");
    }

    public void OnNavAdapter(object c0, RoutedEventArgs c1)
    {
        SetActivePage("Adapter");
    }

    public void OnRefresh(object c0, RoutedEventArgs c1)
    {
        UpdateSystemSnapshot();
    }

    public void OnHideToTray(object c0, RoutedEventArgs c1)
    {
        HideWindowToTray();
    }

    // Result and hand-off state for the background adapter value load.
    public class AdpLoadResult
    {
        public Dictionary<string, string> Values;
        public List<string> Failed;
        public string Alias;
        public string AF;
    }

    public class AdpLoadState
    {
        public App Host;
        public string Desc, AF;
        public Dispatcher UiDisp;
        public AdpLoadResult Result;
        public Exception Err;
    }
}
