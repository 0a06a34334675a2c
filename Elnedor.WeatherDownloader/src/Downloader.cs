/*
 * Runs at most one weather download at a time on a background thread through a process-wide
 * singleton. GetWeatherData claims the object under lock, records whether the download is forced
 * and sets a named manual-reset event that marks the downloader busy; Download then builds the
 * SOAP client, fetches the current observation and forecast for each configured city into cache
 * files, and in its finally block releases the claim and resets the event. Cancel sets a flag that
 * the city loop checks between cities and aborts the client's in-flight call. The flags and the
 * current client are shared between the caller's thread and the download thread and are only
 * touched inside lock(this).
 */
using System;
using System.IO;
using AAD.Utility.CF.Threading;
using Elnedor.WeatherDownloader.WOWeatherService;

namespace Elnedor.WeatherDownloader
{
	public class Downloader
	{
		private const string C_EVENT_BUSY = "ELNEDOR_WEATHERDOWNLOADER_BUSY";

		private static Downloader _downloader = null;

		private EventWaitHandle _evtBusy;
		private WeatherData _client = null;
		private bool _inUse = false;
		private bool _cancelled = false;
		private bool _force = false;

		private Downloader ()
		{
			bool createdNew;
			// createdNew is ignored: if the named event already exists this handle simply joins
			// it.
			_evtBusy = new EventWaitHandle ( false, EventResetMode.ManualReset, C_EVENT_BUSY, out createdNew );
		}

		public static Downloader GetDownloader ()
		{
			// Locking on the type keeps two threads from each building an instance on first use.
			lock ( typeof ( Downloader ) )
			{
				if ( _downloader == null )
				{
					_downloader = new Downloader ();
				}
				return _downloader;
			}
		}

		public bool InUse
		{
			get
			{
				lock ( this )
				{
					return _inUse;
				}
			}
		}

		private bool Cancelled
		{
			get
			{
				lock ( this )
				{
					return _cancelled;
				}
			}
		}

		public void Cancel ()
		{
			lock ( this )
			{
				_cancelled = true;
				if ( _client != null )
				{
					// The aborted call throws inside DownloadCity; Download's per-city catch logs
					// it, and the next loop pass sees the flag and returns.
					_client.Abort ();
				}
			}
		}

		// Starts the download on its own thread; force fetches cities whose cache is still fresh too
		public void GetWeatherData ( bool force )
		{
			lock ( this )
			{
				// A request while a download runs is dropped, not queued, and its force value is
				// not applied.
				if ( _inUse )
				{
					return;
				}

				_inUse = true;
				_cancelled = false;
				_force = force;
				// The busy event is set in the same locked step as _inUse, so the flag and the
				// event change together.
				_evtBusy.Set ();
			}

			new System.Threading.Thread ( new System.Threading.ThreadStart ( Download ) ).Start ();
		}

		private void Download ()
		{
			Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Download started, forced {0}", _force ) );
			try
			{
				WeatherData client = new WeatherData ();
				client.Url = AppSettings.ServiceUrl;
				client.ServiceCredentialsValue = new ServiceCredentials ();
				client.ServiceCredentialsValue.User = AppSettings.ServiceUser;
				client.ServiceCredentialsValue.Password = AppSettings.ServicePassword;
				// Published under the lock so that Cancel can reach the client and abort it.
				lock ( this )
				{
					_client = client;
				}

				foreach ( string cityID in AppSettings.Cities )
				{
					if ( Cancelled )
					{
						Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_WARNING, "Download cancelled" );
						return;
					}

					// Each city is isolated: a failure, such as a non-numeric ID or a service
					// fault, is logged and the loop moves on.
					try
					{
						DownloadCity ( client, cityID );
					}
					catch ( Exception ex )
					{
						Logging.WriteExceptionLineToLog ( Logging.C_LOGLEVEL_ERROR, ex );
					}
				}

				// Reached only when the loop completes; a cancelled run returns early and skips
				// this cleanup.
				FileUtils.RemoveForcastsForCitiesNotInCurrentGroup ();
			}
			finally
			{
				// Runs on normal end, on cancel and on an exception while building the client, so
				// the busy state is always cleared.
				lock ( this )
				{
					_client = null;
					_inUse = false;
					_evtBusy.Reset ();
				}
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, "Download finished" );
			}
		}

		private void DownloadCity ( WeatherData client, string cityID )
		{
			string currentFile = FileUtils.GetCacheFilename ( cityID, true );
			string forecastFile = FileUtils.GetCacheFilename ( cityID, false );
			// Both files must be fresh to skip the city; if either is stale, both are fetched
			// again.
			if ( ! _force && IsFresh ( currentFile ) && IsFresh ( forecastFile ) )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "City {0} is up to date", cityID ) );
				return;
			}

			int id = int.Parse ( cityID );
			// The service call runs before the file is opened, so a failing call leaves the old
			// file in place; a failure on the forecast still leaves the current file updated.
			WriteCacheFile ( currentFile, client.GetCurrentObservation ( id ) );
			WriteCacheFile ( forecastFile, client.GetForecast ( id ) );
			Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "City {0} downloaded", cityID ) );
		}

		private bool IsFresh ( string filename )
		{
			// With CacheStaleMinutes=30, a file updated 29 minutes ago is fresh and one updated
			// exactly 30 minutes ago is stale, since the comparison is strict.
			return DateTime.Now - FileUtils.GetCacheFileLastUpdatedTime ( filename ) < TimeSpan.FromMinutes ( AppSettings.CacheStaleMinutes );
		}

		private void WriteCacheFile ( string filename, string data )
		{
			// false truncates an existing file instead of appending to it.
			using ( StreamWriter writer = new StreamWriter ( filename, false ) )
			{
				writer.Write ( data );
			}
		}
	}
}
