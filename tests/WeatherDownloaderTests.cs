using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using AAD.Utility;
using AAD.Utility.CF.Status;
using ElnedorTestHarnessCF;
using WeatherServiceStub;
using Xunit;

// Each test runs the real WeatherDownloaderCF.exe from this folder, driven as the harness drives it
public class WeatherDownloaderTests : IDisposable
{
    static readonly string Folder = AssemblyResources.GetAssemblyLocation();
    static readonly string DataFolder = Path.Combine(Folder, "ServiceData");
    /// <summary>
    /// Same port as the service prefix below; the path is free, since the listener answers any path
    /// under that prefix.
    /// </summary>
    const string ServiceUrl = "http://127.0.0.1:18080/service/weatherdata.asmx";
    readonly WeatherDownloader harness = new WeatherDownloader();

    static WeatherDownloaderTests()
    {
        Directory.CreateDirectory(DataFolder);
        foreach (string city in new[] { "1", "2" })
        {
            // The '&' makes this invalid XML, which checks that the answer travels as escaped text
            // and lands in the cache byte for byte.
            File.WriteAllText(Path.Combine(DataFolder, "GetCurrentObservation_" + city + ".xml"), "<obs city=\"" + city + "\">12 & sunny</obs>");
            File.WriteAllText(Path.Combine(DataFolder, "GetForecast_" + city + ".xml"), "<forecast city=\"" + city + "\"/>");
        }
        // Started once for the test class; its listening thread is a background thread, so it
        // lives until the test process ends.
        new WeatherService("http://127.0.0.1:18080/", "elnedor", "secret", DataFolder).Start();
    }

    public WeatherDownloaderTests()
    {
        foreach (string state in new[] { "Cradle", "Phone", "WiFi" })
            SetState(state, "0");
        if (Directory.Exists(Path.Combine(Folder, "Weather")))
            Directory.Delete(Path.Combine(Folder, "Weather"), true);
        harness.DeleteLogfile();
        WriteSettings("");
    }

    public void Dispose()
    {
        harness.StopDownloader();
        WaitFor(() => !harness.IsDownloaderRunning(), "the downloader to exit");
    }

    static void SetState(string name, string value)
    {
        Directory.CreateDirectory(Notification.C_STATUS_PATH);
        File.WriteAllText(Path.Combine(Notification.C_STATUS_PATH, name), value);
    }

    // Later lines win over earlier ones
    static void WriteSettings(string changes)
    {
        // The base file lists both cities and sets one-second connection delays so that
        // connection-triggered downloads start quickly.
        File.WriteAllText(Path.Combine(Folder, "WeatherDownloader.settings"),
            "LogLevel=2\nCities=1,2\nServiceUrl=" + ServiceUrl + "\nServiceUser=elnedor\nServicePassword=secret\nCacheStaleMinutes=30\n" +
            "WeatherUseCradle=true\nWeatherUsePhone=true\nWeatherUseNetwork=true\nCradleWaitSeconds=1\nPhoneWaitSeconds=1\nNetworkWaitSeconds=1\n" + changes);
    }

    static string CacheFile(string prefix, string city)
    {
        // "c" holds the current observation and "f" the forecast, as the content checks in the
        // get-now test show.
        return Path.Combine(Folder, "Weather", "Data", prefix + "_" + city + ".xml");
    }

    static void WaitFor(Func<bool> condition, string what)
    {
        // Up to 200 polls of 100 ms, about 20 seconds; the final check runs once more, so a
        // condition that turns true at the last moment still passes.
        for (int i = 0; i < 200 && !condition(); i++)
            Thread.Sleep(100);
        Assert.True(condition(), "waited for " + what);
    }

    void WaitForLog(string text)
    {
        WaitFor(() => harness.GetLogfile().Contains(text), "the log line: " + text);
    }

    void Start()
    {
        harness.StartDownloader();
        // Waits until the downloader logs that its main thread is waiting before the test signals
        // it.
        WaitForLog("Main thread: blocking...");
    }

    [Fact]
    public void StartRunsOneInstanceAndASecondExits()
    {
        Start();
        Assert.True(harness.IsDownloaderRunning());

        // The second process cannot create the start/stop event while the first holds it, logs
        // that and exits, while the first keeps running.
        harness.StartDownloader();
        WaitForLog("Cannot create start stop event, possible second instance");
        Assert.True(harness.IsDownloaderRunning());
    }

    [Fact]
    public void GetNowFillsEveryCitysCacheWithTheServiceAnswer()
    {
        Start();
        harness.GetWeatherNow();
        WaitForLog("Download finished");

        foreach (string city in new[] { "1", "2" })
        {
            Assert.Equal(File.ReadAllText(Path.Combine(DataFolder, "GetCurrentObservation_" + city + ".xml")), File.ReadAllText(CacheFile("c", city)));
            Assert.Equal(File.ReadAllText(Path.Combine(DataFolder, "GetForecast_" + city + ".xml")), File.ReadAllText(CacheFile("f", city)));
        }
        // Busy is already false here because Download resets the busy event before it writes
        // "Download finished".
        Assert.False(harness.IsDownloaderBusy());
    }

    [Fact]
    public void ConnectionDownloadsOnlyWhenItsUseIsOnAndSkipsFreshCities()
    {
        // With cradle use off, cradle connect and disconnect are still logged as notifications but
        // start no download.
        WriteSettings("WeatherUseCradle=false");
        Start();
        SetState("Cradle", "1");
        WaitForLog("WM5Notify Cradle, Arg 1");
        SetState("Cradle", "0");
        WaitForLog("WM5Notify Cradle, Arg 0");
        Assert.DoesNotContain("Download started", harness.GetLogfile());

        WriteSettings("");
        SetState("Cradle", "1");
        WaitForLog("Download finished");
        Assert.True(File.Exists(CacheFile("f", "2")));
        // A connection-triggered download is not forced.
        Assert.Contains("Download started, forced False", harness.GetLogfile());

        // Within the 30 stale minutes both cities' files are fresh, so a WiFi connect only logs
        // them as up to date; city 2 is last in the list.
        SetState("WiFi", "1");
        WaitForLog("City 2 is up to date");
    }

    [Fact]
    public void PhoneStatusChangeLogsItsDecodedBitsAtDetailedLevel()
    {
        // LogLevel=1 turns on the detailed lines, and "Cities=" gives an empty list so any
        // triggered download fetches nothing.
        WriteSettings("LogLevel=1\nCities=");
        Start();
        // The stub reads "0x1020" as hex, 4128; the phone monitor masks it with 0x1000 to 4096,
        // which is nonzero, so it counts as connected and 4096 is the logged argument. The log
        // must name both set bits.
        SetState("Phone", "0x1020");
        WaitForLog("Bits: Radio Present, Active Data Call, ");
        WaitForLog("WM5Notify GPRS, Arg 4096");
    }

    [Fact]
    public void DroppedCityLosesItsCacheAndAWrongPasswordIsLogged()
    {
        Start();
        harness.GetWeatherNow();
        WaitForLog("Download finished");
        Assert.True(File.Exists(CacheFile("f", "2")));

        // Clearing the log makes the next "Download finished" wait match only the second run.
        harness.DeleteLogfile();
        // Every call now faults, so nothing is written for city 1 and its old files stay. City 2
        // is no longer listed, and because per-city errors are caught the cleanup after the loop
        // still runs and removes its files.
        WriteSettings("Cities=1\nServicePassword=wrong");
        harness.GetWeatherNow();
        WaitForLog("Download finished");
        Assert.Contains("Invalid service credentials", harness.GetLogfile());
        Assert.False(File.Exists(CacheFile("c", "2")) || File.Exists(CacheFile("f", "2")));
        Assert.True(File.Exists(CacheFile("c", "1")));
        Assert.True(harness.IsDownloaderRunning());
    }

    [Fact]
    public void StopCancelsARunningDownloadAndEndsTheDownloader()
    {
        // A service that never answers keeps the download running
        TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        WriteSettings("ServiceUrl=http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
        Start();
        harness.GetWeatherNow();
        WaitFor(() => harness.IsDownloaderBusy() && silent.Pending(), "busy with a request in flight");

        // Stop cancels the download; the aborted call's WebException is caught and logged per
        // city, which the last assertion checks.
        harness.StopDownloader();
        WaitFor(() => !harness.IsDownloaderRunning(), "the downloader to exit");
        silent.Stop();
        Assert.Contains("Stopping get now monitor", harness.GetLogfile());
        Assert.Contains("Error (System.Net.WebException)", harness.GetLogfile());
    }

    [Fact]
    public void LogIsShownAndDeleted()
    {
        Start();
        Assert.Contains("Starting WM5 Notification monitors", harness.GetLogfile());
        Assert.Equal("Log Deleted", harness.DeleteLogfile());
        // Once the log is gone, reading it returns an error text instead of log content.
        Assert.StartsWith("Error: ", harness.GetLogfile());
    }

    [Fact]
    public void WithNoDownloaderQueriesAreFalseAndSignalsDoNothing()
    {
        // With no downloader process, the stop and get-now signals reach no one and both queries
        // report false.
        harness.StopDownloader();
        harness.GetWeatherNow();
        Assert.False(harness.IsDownloaderRunning());
        Assert.False(harness.IsDownloaderBusy());
    }
}
