using System;
using System.Reflection;
using System.Windows;
using System.Windows.Markup;

internal partial class App
{
    // Active nav-button style: $hex is the page accent (see NewNavActiveStyle).
    public static char[] NavActiveStyleXaml = (
        "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\" TargetType=\"Button\">" +
        "<Setter Property=\"Height\" Value=\"40\"/><Setter Property=\"Margin\" Value=\"12,2\"/>" +
        "<Setter Property=\"Padding\" Value=\"14,0\"/><Setter Property=\"HorizontalContentAlignment\" Value=\"Left\"/>" +
        "<Setter Property=\"FontSize\" Value=\"12\"/><Setter Property=\"FontWeight\" Value=\"Bold\"/>" +
        "<Setter Property=\"Background\" Value=\"#1AFFFFFF\"/><Setter Property=\"BorderBrush\" Value=\"$hex\"/>" +
        "<Setter Property=\"BorderThickness\" Value=\"3,0,0,0\"/><Setter Property=\"Cursor\" Value=\"Hand\"/>" +
        "</Style>").ToCharArray();

    /// <summary>
    /// WPF needs the UI thread in a single-threaded apartment.
    /// </summary>
    [STAThread]
    public static void Main()
    {
        App app = new App();
        Application application = new Application();
        // The window is loaded and wired before Run shows it.
        app.InitializeWindow();
        application.Run(app.window);
    }

    // Accent colour of each page, null for any other name.
    public static string AccentOf(string pageName)
    {
        if (pageName == "Overview") return "#22D3EE";
        if (pageName == "Network") return "#A78BFA";
        if (pageName == "Settings") return "#F59E0B";
        if (pageName == "Adapter") return "#34D399";
        return null;
    }

    public void InitializeWindow()
    {
        // The view comes from the embedded resource "MainWindow.xaml". A missing resource fails
        // here, before any handler is attached.
        window = (Window)XamlReader.Load(typeof(App).Assembly.GetManifestResourceStream("MainWindow.xaml"));
        // Every named element of the view goes to the App field of the same name.
        foreach (FieldInfo field in typeof(App).GetFields())
        {
            // GetFields lists public fields only, static ones included. Fields with no element of
            // that name keep their value.
            object element = window.FindName(field.Name);
            if (element != null) field.SetValue(this, element);
        }
        // Handlers are attached only after the binding loop, since the element fields are null
        // before it.
        window.Loaded += OnWindowLoadedRootClip;
        RootBorder.SizeChanged += OnRootBorderSizeChanged;
        TitleBar.MouseDown += OnTitleBarDown;
        MinimizeButton.Click += OnMinimize;
        CloseButton.Click += OnHideToTray;
        NavOverview.Click += OnNavOverview;
        NavNetwork.Click += OnNavNetwork;
        NavSettings.Click += OnNavSettings;
        NavAdapter.Click += OnNavAdapter;
        // NavAdapter carries both a click and a double-click handler.
        NavAdapter.MouseDoubleClick += OnNavAdapterDown;
        RefreshButton.Click += OnRefresh;
        LoaderEnterButton.Click += OnLoaderEnter;
        LoaderKeyBox.KeyDown += OnLoaderKeyDown;
        BackgroundVideo.MediaEnded += OnBackgroundMediaEnded;
        LoaderVideo.MediaEnded += OnLoaderMediaEnded;
        BackgroundVideo.MediaFailed += OnMediaFailed;
        LoaderVideo.MediaFailed += OnMediaFailed;
        NetButton1.Click += OnNetButton1;
        NetButton2.Click += OnNetButton2;
        NetButton3.Click += OnNetButton3;
        NetButton4.Click += OnNetButton4;
        OpenSystemPropertiesButton.Click += OnOpenSystemProperties;
        OpenGpeditButton.Click += OnOpenGpedit;
        OpenControlPanelButton.Click += OnOpenControlPanel;
        OpenChrisTitusButton.Click += OnOpenChrisTitus;
        OpenTCPOptimizerButton.Click += OnOpenTCPOptimizer;
        AutoCitizenFxButton.Click += OnAutoCitizenFx;
        AutoSystemIniButton.Click += OnAutoSystemIni;
        TimerResolutionButton.Click += OnTimerResolution;
        AdpLoadButton.Click += OnAdpLoad;
        AdpRestartButton.Click += OnAdpRestart;
        AdpApplyAllButton.Click += OnAdpApplyAll;
        AdpApplyGlobal.Click += OnAdpApplyGlobal;
        AdpApplyRss.Click += OnAdpApplyRss;
        AdpApplyInterface.Click += OnAdpApplyInterface;
        AdpApplyAdv.Click += OnAdpApplyAdv;
        AdpApplyPower.Click += OnAdpApplyPower;
        AdpApplyTweaks.Click += OnAdpApplyAfd;
        AdpRssEnableButton.Click += OnAdpRssEnable;
        AdpRssUnlockButton.Click += OnAdpRssUnlock;

        SetWindowFillWorkArea();
        InitializeMedia();
        InitializeAdapterPage();
        // Hooked after InitializeAdapterPage, so filling the picker and building the rows never
        // reach this handler.
        AdpCombo.SelectionChanged += OnAdpComboChanged;
        // The Overview page is selected only after every page has been built.
        SetActivePage("Overview");
        UpdateSystemSnapshot();
        GC.KeepAlive(this);
    }

    public void OnMinimize(object c0, RoutedEventArgs c1)
    {
        window.WindowState = WindowState.Minimized;
    }
}
