/*
 * Runs the downloader's main loop. It claims a named start/stop event as a single-instance guard,
 * starts monitors that report cradle, network, phone and manual get-now triggers, and then blocks
 * until that event is signalled. On OS major versions below 5 it uses run-at event monitors plus
 * the NDIS adapter monitor; on later versions it uses change notifications. Every trigger ends in
 * GetWeatherData, which under the instance lock starts a download only when no exit is pending and
 * the shared Downloader is idle. On exit, the finally block sets ExitRequested first, then stops
 * the monitors, then cancels and waits for any download in progress.
 */
using System;
using AAD.Utility;
using AAD.Utility.CF;
using AAD.Utility.CF.Network;
using AAD.Utility.CF.Status;
using AAD.Utility.CF.Threading;
using AAD.Utility.CF.Win32;

namespace Elnedor.WeatherDownloader
{
	public class DownloaderCacheManager
	{
		/// <summary>
		/// monitor_NetworkEvent casts the event's UserData to this type and forces a download only
		/// for ForcedEvent.
		/// </summary>
		public enum EventMonitorType
		{
			ForcedEvent,
			DeviceStateChanged
		}

		private const string C_EVENT_START_STOP = "ELNEDOR_WEATHERDOWNLOADER_STARTSTOP";
		private const string C_EVENT_GET_NOW = "ELNEDOR_WEATHERDOWNLOADER_GETNOW";

		private const string C_NOTIFY_CRADLE_EXE = "CradleEventHandler.exe";
		private const string C_NOTIFY_NET_EXE = "NetEventHandler.exe";

		private const string C_EVENT_RUNAT_CRADLE = "ELNEDOR_WEATHERDOWNLOADER_RUNAT_CRADLE";
		private const string C_EVENT_RUNAT_NET = "ELNEDOR_WEATHERDOWNLOADER_RUNAT_NET";

		private Downloader _serviceClient;
		/// <summary>
		/// Set in the finally block of HandleEvents; GetWeatherData checks it so that no new
		/// download begins during shutdown.
		/// </summary>
		private bool _exitRequested;
		private bool _networkAvailable = false;


		public DownloaderCacheManager()
		{
		}


		/// <summary>
		/// Both flags are read and written under lock(this), the same lock GetWeatherData holds, so
		/// its exit check and busy check see a consistent state.
		/// </summary>
		public bool ExitRequested
		{
			get
			{
				lock (this)
				{
					return _exitRequested;
				}
			}

			set
			{
				lock (this)
				{
					_exitRequested = value;
				}
			}
		}

		public bool NetworkAvailable
		{
			get
			{
				lock ( this )
				{
					return _networkAvailable;
				}
			}

			set
			{
				lock ( this )
				{
					_networkAvailable = value;
				}
			}
		}

		/// <summary>
		/// Creates or opens the named event. When eventCreated comes back false the name already
		/// exists, so the handle is closed and null is returned; HandleEvents treats that as
		/// another running instance.
		/// </summary>
		private EventWaitHandle GetEvent ( string eventName, EventResetMode mode )
		{
			lock ( this )
			{
				bool eventCreated = true;
				EventWaitHandle eventHandle = new EventWaitHandle ( false, mode, eventName, out eventCreated );
				if ( ! eventCreated )
				{
					eventHandle.Close ();
					return null;
				}

				return eventHandle;
			}
		}

		public void HandleEvents ()
		{
			EventWaitHandle evtStart = GetEvent ( C_EVENT_START_STOP, EventResetMode.ManualReset );
			if ( evtStart == null )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_WARNING, "Cannot create start stop event, possible second instance" );
				return;
			}

			// The cache folder is created before any monitor can trigger a download into it.
			FileUtils.CreateCacheFolder ();

			EventMonitor eventGetNow = new EventMonitor ( EventMonitorType.ForcedEvent, C_EVENT_GET_NOW, 0 );
			RunAtEventMonitor cradleRunAtMonitor = null;
			RunAtEventMonitor networkRunAtMonitor = null;

			Notification notifyCradle = null;
			DiagnosticPhoneNotification notifyPhone = null;
			WiFiNotification notifyWiFi = null;


			// The same version test is repeated when starting and when stopping the monitors, so
			// each path uses only the objects built here. Any change to the test must be made in
			// all three places.
			if ( Environment.OSVersion.Version.Major < 5 )
			{
				cradleRunAtMonitor = new RunAtEventMonitor ( EventMonitorType.DeviceStateChanged, C_EVENT_RUNAT_CRADLE, AppSettings.CradleWaitSeconds, FileUtils.GetExeFilename ( C_NOTIFY_CRADLE_EXE ), NotificationEvent.RS232Detected );
				networkRunAtMonitor = new RunAtEventMonitor ( EventMonitorType.DeviceStateChanged, C_EVENT_RUNAT_NET, AppSettings.NetworkWaitSeconds, FileUtils.GetExeFilename ( C_NOTIFY_NET_EXE ), NotificationEvent.NetConnect );
			}
			else
			{
				notifyCradle = new CradleNotification ( AppSettings.CradleWaitSeconds );
				notifyPhone = new DiagnosticPhoneNotification(AppSettings.PhoneWaitSeconds);
				notifyWiFi = new WiFiNotification( AppSettings.NetworkWaitSeconds );
			}

			try
			{
				// A crypto round trip runs before any monitor starts. If no key can be generated
				// it throws, the catch logs the exception at critical level and rethrows, and the
				// finally block still runs its cleanup.
				TestCryptor("Hello Secret World");

				// The downloader must exist before the monitors start, because every handler ends
				// in GetWeatherData, which dereferences it.
				_serviceClient = Downloader.GetDownloader ();

				// Get Now event
				eventGetNow.NetworkEvent += new NetworkEventHandler ( monitor_NetworkEvent );
				eventGetNow.StartMonitor ();

				if ( Environment.OSVersion.Version.Major < 5 )
				{
					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, "Starting Legacy monitors" );

					// Legacy monitors
					AdapterStatusMonitor.NDISMonitor.AdapterNotification += new EventHandler ( monitor_AdapterNotification );

					AdapterStatusMonitor.NDISMonitor.StartStatusMonitoring ();


					cradleRunAtMonitor.NetworkEvent += new NetworkEventHandler ( monitor_NetworkEvent );
					networkRunAtMonitor.NetworkEvent += new NetworkEventHandler ( monitor_NetworkEvent );

					cradleRunAtMonitor.StartMonitor ();
					networkRunAtMonitor.StartMonitor ();

					// The monitor state is checked after StartStatusMonitoring. A failure is only
					// logged, and the main thread still blocks with the other monitors running.
					if ( AdapterStatusMonitor.NDISMonitor.MonitorState != ThreadState.Running )
					{
						Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_WARNING, "Unable to set network status monitor" );
					}
				}
				else
				{
					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, "Starting WM5 Notification monitors" );

					// WM5 Notifications
					notifyCradle.Changed += new ChangeEventHandler ( notifyCradle_Changed );
					notifyPhone.Changed += new ChangeEventHandler ( notifyPhone_Changed );
					notifyWiFi.Changed += new ChangeEventHandler ( notifyWiFi_Changed );

					notifyCradle.StartMonitor ();
					notifyPhone.StartMonitor ();
					notifyWiFi.StartMonitor ();
				}

				// Wait for close event
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, "Main thread: blocking..." );
				// The main thread waits here until the start/stop event is set; all download work
				// happens in the monitor handlers in the meantime.
				evtStart.WaitOne ();

				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, "Main thread: Exit signal received" );
			}
			catch ( Exception ex )
			{
				Logging.WriteExceptionLineToLog ( Logging.C_LOGLEVEL_CRITICAL, ex );
				throw;
			}
			finally
			{
				//
				// flag the exit request so we dont issue any new events
				//
				ExitRequested = true;

				if ( Environment.OSVersion.Version.Major < 5 )
				{
					AdapterStatusMonitor.NDISMonitor.StopStatusMonitoring ();

					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Stopping cradle monitor, missed = {0}", cradleRunAtMonitor.MissedEvents.ToString () ) );
					cradleRunAtMonitor.StopMonitor ();

					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Stopping network monitor, missed = {0}", networkRunAtMonitor.MissedEvents.ToString () ) );
					networkRunAtMonitor.StopMonitor ();
				}
				else
				{
					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, "Stopping cradle notify" );
					notifyCradle.Dispose ();
					notifyPhone.Dispose ();
					notifyWiFi.Dispose ();
				}

				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Stopping get now monitor, missed = {0}", eventGetNow.MissedEvents.ToString () ) );
				eventGetNow.StopMonitor ();

				// Cancel is requested only when a download is in progress, and InUse is then
				// polled once a second. The loop has no timeout, so shutdown waits for as long as
				// the downloader reports busy.
				if ( ( _serviceClient != null ) && _serviceClient.InUse )
				{
					_serviceClient.Cancel ();

					// Wait for the client to exit
					while ( _serviceClient.InUse )
					{
						System.Threading.Thread.Sleep ( 1000 );
					}
				}
			}
		}

		private delegate bool AppSettingTest ();
		/// <summary>
		/// Shared by the three notification handlers. The argument is converted to an int, and 0 or
		/// a failed conversion counts as the connection going off. Otherwise settings are reloaded
		/// and the per-connection setting decides. For example, a cradle value of 1 with
		/// WeatherUseCradle false leaves NetworkAvailable false and starts nothing.
		/// </summary>
		private void ProcessWM5Event ( string aMessage, object aEventValue, AppSettingTest aConnectTypeAvailableToUse )
		{
			// Need to do this if we receive a single event which
			// is not actually to trigger get weather, i.e. GoingOff
			NetworkAvailable = false;

			int eventValue = 0;
			try
			{
				eventValue = Convert.ToInt32 ( aEventValue );
			}
			catch{}

			Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "WM5Notify {0}, Arg {1}", aMessage, eventValue ) );
			if ( eventValue == 0 )
			{
				return;
			}
				
			// Settings are reloaded before the test so that a change made since startup takes
			// effect.
			AppSettings.ForceReloadSettings();

			if ( ! aConnectTypeAvailableToUse () )
			{
				return;
			}

			// Assume that we are safe to trigger get weather
			NetworkAvailable = true;

			GetWeatherData ( false );
		}

		/// <summary>
		/// Each wraps a single setting so that ProcessWM5Event can receive the test as a delegate.
		/// </summary>
		private bool UseNetwork()
		{
			return AppSettings.WeatherUseNetwork;
		}

		private bool UsePhone ()
		{
			return AppSettings.WeatherUsePhone;
		}

		private bool UseCradle ()
		{
			return AppSettings.WeatherUseCradle;
		}

		//
		// These are only run on WM5
		//
		private void notifyWiFi_Changed ( object sender, ChangeEventArgs args )
		{
			ProcessWM5Event ( "WiFi", args.NewValue, new AppSettingTest ( this.UseNetwork ) );
		}

		private void notifyPhone_Changed ( object sender, ChangeEventArgs args )
		{
			ProcessWM5Event ( "GPRS", args.NewValue, new AppSettingTest ( this.UsePhone ) );
		}

		private void notifyCradle_Changed ( object sender, ChangeEventArgs args )
		{
			ProcessWM5Event ( "Cradle", args.NewValue, new AppSettingTest ( this.UseCradle ) );
		}

		//
		// These are only run on WM2003
		//
		private void monitor_AdapterNotification ( object sender, EventArgs e )
		{
			// Arguments of any other type are ignored. For adapter notices, only PnPDeviceAdded
			// marks the network available and starts a download; every other notification type
			// clears the flag.
			AdapterNotificationArgs nanArgs = e as AdapterNotificationArgs;
			if ( nanArgs != null )
			{
				AppSettings.ForceReloadSettings();

				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Adapter notify: {0}, {1}", nanArgs.AdapterName, ( (int)nanArgs.NotificationType ).ToString () ) );
				if ( nanArgs.NotificationType == NdisNotificationType.PnPDeviceAdded )
				{
					NetworkAvailable = true;
					GetWeatherData ( false );
				}
				else
				{
					NetworkAvailable = false;
				}
			}
		}

		private void monitor_NetworkEvent ( object sender, NetworkEventArgs e )
		{
			if ( e.NetworkEvent == NetworkEventType.Connected )
			{
				AppSettings.ForceReloadSettings();

				// Only the get-now monitor is built with ForcedEvent, so only that trigger passes
				// force as true. Cradle and network run-at events ask for a normal download.
				EventMonitorType monitorType = (EventMonitorType)e.UserData;

				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Monitor Network Connected, Type {0}, Missed Events {1}", (int)monitorType, e.MissedEvents.ToString () ) );

				NetworkAvailable = true;
				GetWeatherData ( ( monitorType == EventMonitorType.ForcedEvent ) );

				return;
			}

			// Any event other than Connected clears the availability flag without downloading.
			NetworkAvailable = false;
		}

		private void GetWeatherData ( bool force )
		{
			// The lock is held through the call into the downloader, so concurrent triggers are
			// serialised. A later trigger rechecks the exit flag and InUse before starting
			// anything.
			lock ( this )
			{
				if ( ExitRequested || _serviceClient.InUse )
				{
					return;
				}

				_serviceClient.GetWeatherData ( force );
			}
		}


		/// <summary>
		/// Generates a key and passes the given text through encrypt and then decrypt, logging the
		/// plain text, the encrypted bytes and the result at the detailed level. It throws only
		/// when no key is produced and never compares the decrypted text with the input.
		/// </summary>
		public void TestCryptor ( string data )
		{
			using ( Cryptor appCryptor = new Cryptor () )
			{
				if ( appCryptor.GenerateKey () == null )
				{
					throw new Exception ( "Unable to get crypto key" );
				}

				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "TestCryptor: {0}", data ) );

				byte[] encryptedData = appCryptor.EncryptString ( data );
				Logging.WriteBytesToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "Encrypted: {0} bytes", encryptedData.Length ), encryptedData );

				string decryptedData = appCryptor.DecryptString ( encryptedData );
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "Decrypted: {0}", decryptedData ) );
			}
		}

	}
}
