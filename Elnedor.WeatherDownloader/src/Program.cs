/*
 * Entry point that hands the whole run to DownloaderCacheManager.HandleEvents.
 */
namespace Elnedor.WeatherDownloader
{
	public class Program
	{
		static void Main ()
		{
			new DownloaderCacheManager ().HandleEvents ();
		}
	}
}
