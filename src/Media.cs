using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

// Serves the embedded background and loader videos over HTTP on loopback, so that a
// MediaElement can play them from a URI.
public class BgServer
{
    /// <summary>
    /// Port 0 lets the OS pick a free port, and Url reads the port actually bound. Listening on
    /// loopback only keeps it off other machines.
    /// </summary>
    public TcpListener Listener = new TcpListener(IPAddress.Loopback, 0);

    public BgServer()
    {
        Listener.Start();
    }

    public string Url(string name)
    {
        return "http://127.0.0.1:" + ((IPEndPoint)Listener.LocalEndpoint).Port + "/" + name;
    }

    // Accepts until Stop().
    public void Run()
    {
        // AcceptTcpClient throws once Stop() closes the listener, and the empty catch is how this
        // loop ends.
        try
        {
            while (true) ThreadPool.QueueUserWorkItem(Serve, Listener.AcceptTcpClient());
        }
        catch (Exception)
        {
        }
    }

    public static void Serve(object state)
    {
        TcpClient client = (TcpClient)state;
        try
        {
            NetworkStream stream = client.GetStream();
            StreamReader reader = new StreamReader(stream, Encoding.ASCII);
            // A request line such as "GET /background HTTP/1.1" gives the path in request[1]. The
            // remaining headers are read and dropped up to the blank line.
            string[] request = reader.ReadLine().Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine())) { }
            // Exact path match only, so "/background?x" or any other path gets a 404 with an empty
            // body.
            int index = (request[1] == "/background") ? 0 : (request[1] == "/loader") ? 1 : -1;
            // The whole payload is loaded per request and sent with Content-Length and Connection:
            // close. There is no range support and one request per connection.
            byte[] body = (index < 0) ? new byte[0] : App.CompressedPayloadBytes(index);
            byte[] head = Encoding.ASCII.GetBytes((index < 0 ? "HTTP/1.1 404 Not Found" : "HTTP/1.1 200 OK")
                + "\r\nContent-Type: video/avi\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
        catch (Exception)
        {
        }
        finally
        {
            // Always closed, also after a malformed request.
            client.Close();
        }
    }

    public void Stop()
    {
        Listener.Stop();
    }
}

internal partial class App
{
    // Art, the video server and the tray icon. Payloads: 0 background video, 1 loader video,
    // 2 fallback GIF, 3 logo, 4 icon.
    public void InitializeMedia()
    {
        // Payload indices follow the list above. 3 is used twice, at two sizes.
        TitleIcon.Source = BitmapFromBytes(CompressedPayloadBytes(4), 40);
        SidebarLogo.Source = BitmapFromBytes(CompressedPayloadBytes(3), 128);
        LoaderBrandLogo.Source = BitmapFromBytes(CompressedPayloadBytes(3), 192);
        bg = new BgServer();
        // A background thread, so the accept loop never keeps the process alive.
        bgThread = new Thread(bg.Run);
        bgThread.IsBackground = true;
        bgThread.Start();
        BackgroundVideo.Source = new Uri(bg.Url("background"));
        LoaderVideo.Source = new Uri(bg.Url("loader"));
        // The server has been listening since its constructor, so playback can start at once.
        BackgroundVideo.Play();
        LoaderVideo.Play();

        TrayNotify = new System.Windows.Forms.NotifyIcon();
        TrayNotify.Icon = new System.Drawing.Icon(new MemoryStream(CompressedPayloadBytes(4)));
        TrayNotify.Text = "MELVOLOR PROJECT";
        TrayNotify.ContextMenuStrip = new System.Windows.Forms.ContextMenuStrip();
        TrayNotify.ContextMenuStrip.Items.Add("Show", null, OnTrayShow);
        TrayNotify.ContextMenuStrip.Items.Add("Exit", null, OnTrayExit);
        TrayNotify.DoubleClick += OnTrayDoubleClick;
        GC.KeepAlive(this);
    }

    public void InitializeBackgroundGifFallback()
    {
        GifBitmapDecoder decoder = new GifBitmapDecoder(new MemoryStream(CompressedPayloadBytes(2)),
            BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        // OnLoad decodes every frame now, so the MemoryStream is not read later. Frames advance
        // every 100 ms, whatever delays the GIF holds.
        BitmapFrame[] frames = new BitmapFrame[decoder.Frames.Count];
        decoder.Frames.CopyTo(frames, 0);
        GifFrames = frames;
        GifFrameIndex = 0;
        BackgroundGif.Source = GifFrames[0];
        LoaderBgGif.Source = GifFrames[0];
        GifTimer = new DispatcherTimer();
        GifTimer.Interval = TimeSpan.FromMilliseconds(100);
        GifTimer.Tick += OnGifTick;
        GifTimer.Start();
        GC.KeepAlive(this);
    }

    public void HideWindowToTray()
    {
        window.Hide();
        // The icon shows only while the window is hidden.
        TrayNotify.Visible = true;
        if (!TrayBalloonShown)
        {
            // The balloon is shown once per run.
            TrayBalloonShown = true;
            TrayNotify.ShowBalloonTip(3000, "MELVOLOR PROJECT", "Still running in the tray. Double-click the icon to show the window.",
                System.Windows.Forms.ToolTipIcon.Info);
        }
        GC.KeepAlive(this);
    }

    public void ShowWindowFromTray()
    {
        window.Show();
        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
        window.Activate();
        GC.KeepAlive(this);
    }

    public void ExitAppFromTray()
    {
        TrayNotify.Visible = false;
        // Disposed before shutdown so the icon doesn't linger in the notification area.
        TrayNotify.Dispose();
        bg.Stop();
        Application.Current.Shutdown();
    }
}
