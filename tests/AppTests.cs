using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Xunit;

public class AppTests
{
    // Runs the loader's licence check as StartLoaderKeyCheck hands it to its thread,
    // with MELVOLOR_LICENSE_SERVER pointing the app at hostPort.
    private static KaState CheckLicence(string hostPort)
    {
        Environment.SetEnvironmentVariable("MELVOLOR_LICENSE_SERVER", hostPort);
        App app = new App();
        KaState s = new KaState();
        s.Key = "ANY-KEY";
        s.Name = app.KaName;
        s.OwnerId = app.KaOwner;
        s.Version = app.KaVersion;
        s.Fallbacks = app.KaFallbacks;
        app.KaWorker(s);
        return s;
    }

    [Fact]
    public async Task LicenceCheckAgainstTheStandInIsRefused()
    {
        WebApplication server = LicenceServer.Start(0);
        try
        {
            KaState s = CheckLicence(new Uri(server.Urls.First()).Authority);
            Assert.True(s.Done);
            Assert.False(s.Valid);
            Assert.Contains("certificate", s.Message);
        }
        finally
        {
            await server.StopAsync();
        }
    }

    [Fact]
    public void LicenceCheckWithNoServerListeningIsRefused()
    {
        TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        int port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        KaState s = CheckLicence("127.0.0.1:" + port);
        Assert.True(s.Done);
        Assert.False(s.Valid);
        Assert.Contains("refused", s.Message);
    }

    [Fact]
    public void IniMergeReplacesTunedKeysInPlaceAppendsTheRestAndReportsAMissingFile()
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, new string[] { "; comment", "[Game]", "EnableFullMemoryDump = 1", "Other=5" });
        int count = App.MergeIniFile(path, new string[] { "EnableFullMemoryDump=0", "DisableCrashUpload=1" });
        Assert.Equal(2, count);
        Assert.Equal(new string[] { "; comment", "[Game]", "EnableFullMemoryDump=0", "Other=5", "DisableCrashUpload=1" }, File.ReadAllLines(path));
        File.Delete(path);
        Assert.Throws<FileNotFoundException>(() => App.MergeIniFile(path, new string[] { "A=1" }));
        Assert.False(File.Exists(path));
    }

    [Fact]
    public void TcpOptimizerIsWrittenUnzippedFromItsPayload()
    {
        string path = Path.GetTempFileName();
        App.DecompressTcpOptimizer(path);
        MemoryStream expected = new MemoryStream();
        new GZipStream(new MemoryStream(App.CompressedPayloadBytes(5)), CompressionMode.Decompress).CopyTo(expected);
        Assert.Equal(expected.ToArray(), File.ReadAllBytes(path));
        File.Delete(path);
    }

    [Fact]
    public void AdapterLoadMapsQueryJsonOntoRowKeysAndListsFailedSections()
    {
        App.AdpLoadResult r = new App.AdpLoadResult();
        r.Values = new Dictionary<string, string>();
        r.Failed = new List<string>();
        App.MapAdpSection(r, 1, 0, "{\"Enabled\":\"True\",\"NumberOfReceiveQueues\":\"4\",\"Profile\":\"NUMAStatic\","
            + "\"BaseProcessorNumber\":\"0\",\"MaxProcessorNumber\":\"7\",\"MaxProcessors\":\"8\"}");
        App.MapAdpSection(r, 0, 1, "");
        Assert.Equal("Enable", r.Values["Rss::Status"]);
        Assert.Equal("4", r.Values["Rss::Queues"]);
        Assert.Equal("NUMAStatic", r.Values["Rss::Profile"]);
        Assert.Equal("0", r.Values["Rss::Base"]);
        Assert.Equal("7", r.Values["Rss::Max"]);
        Assert.Equal("8", r.Values["Rss::MaxProcs"]);
        Assert.Equal(new string[] { "Global" }, r.Failed);
    }

    [Fact]
    public void QuotingKeepsQuotesAndBackslashesOfTheCode()
    {
        Assert.Equal("'it''s'", App.PsQuote("it's"));
        Assert.Equal("\"-File \\\"C:\\dir\\\\\\\" x\\\\\"", App.QuoteArgument("-File \"C:\\dir\\\" x\\"));
    }

    [Fact]
    public async Task BackgroundServerAnswersWithTheEmbeddedVideo()
    {
        BgServer server = new BgServer();
        Thread thread = new Thread(server.Run);
        thread.IsBackground = true;
        thread.Start();
        byte[] body = await new HttpClient().GetByteArrayAsync(server.Url("background"));
        server.Stop();
        Assert.Equal(App.CompressedPayloadBytes(0), body);
    }
}
