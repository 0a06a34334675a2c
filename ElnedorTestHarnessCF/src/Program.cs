/*
 * Console front end that takes one command word and calls the matching WeatherDownloader method,
 * printing either a confirmation or the method's result. Exactly one command runs per invocation,
 * and any extra arguments are ignored.
 */
using System;

namespace ElnedorTestHarnessCF
{
    public class Program
    {
        private const string C_USAGE = "Commands: start, stop, getnow, running, busy, log, deletelog";

        static void Main(string[] args)
        {
            WeatherDownloader downloader = new WeatherDownloader();
            // No argument becomes "", which, like any unknown word, falls through to the usage
            // text.
            switch (args.Length > 0 ? args[0] : "")
            {
                case "start":
                    downloader.StartDownloader();
                    Console.WriteLine("Downloader started");
                    break;
                case "stop":
                    downloader.StopDownloader();
                    Console.WriteLine("Stop signalled");
                    break;
                case "getnow":
                    downloader.GetWeatherNow();
                    Console.WriteLine("Get now signalled");
                    break;
                case "running":
                    // Printed in lower case so a script can compare the output with "true".
                    Console.WriteLine(downloader.IsDownloaderRunning() ? "true" : "false");
                    break;
                case "busy":
                    Console.WriteLine(downloader.IsDownloaderBusy() ? "true" : "false");
                    break;
                case "log":
                    Console.WriteLine(downloader.GetLogfile());
                    break;
                case "deletelog":
                    // Prints whatever text DeleteLogfile returns; the tests expect "Log Deleted"
                    // on success.
                    Console.WriteLine(downloader.DeleteLogfile());
                    break;
                default:
                    Console.WriteLine(C_USAGE);
                    break;
            }
        }
    }
}
