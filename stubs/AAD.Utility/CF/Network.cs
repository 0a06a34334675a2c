// Stand-in for the maker's AAD.Utility library, which can't be had: monitors of named events that
// report a connection. Registering a program to run at a system event, and NDIS adapter status,
// are the device's: RunAtEventMonitor registers nothing and NDISMonitor reports nothing.
using System;
using System.Threading;
using AAD.Utility.CF.Win32;

namespace AAD.Utility.CF.Network
{
	public enum NetworkEventType
	{
		Connected
	}

	public class NetworkEventArgs : EventArgs
	{
		private NetworkEventType _networkEvent;
		private object _userData;
		private int _missedEvents;

		public NetworkEventArgs ( NetworkEventType networkEvent, object userData, int missedEvents )
		{
			_networkEvent = networkEvent;
			_userData = userData;
			_missedEvents = missedEvents;
		}

		public NetworkEventType NetworkEvent
		{
			get { return _networkEvent; }
		}

		public object UserData
		{
			get { return _userData; }
		}

		public int MissedEvents
		{
			get { return _missedEvents; }
		}
	}

	public delegate void NetworkEventHandler ( object sender, NetworkEventArgs e );

	// Holds the named event, and raises NetworkEvent Connected each time it is signalled
	public class EventMonitor
	{
		private const int C_POLL_MS = 200;

		public event NetworkEventHandler NetworkEvent;

		private object _userData;
		private int _delaySeconds;
		private AAD.Utility.CF.Threading.EventWaitHandle _event;
		private volatile bool _running = false;
		private volatile bool _handling = false;
		private int _missedEvents = 0;

		public EventMonitor ( object userData, string eventName, int delaySeconds )
		{
			bool createdNew;
			_userData = userData;
			_delaySeconds = delaySeconds;
			_event = new AAD.Utility.CF.Threading.EventWaitHandle ( false, AAD.Utility.CF.Threading.EventResetMode.AutoReset, eventName, out createdNew );
		}

		public int MissedEvents
		{
			get { return _missedEvents; }
		}

		public void StartMonitor ()
		{
			_running = true;
			Thread monitor = new Thread ( new ThreadStart ( Monitor ) );
			monitor.IsBackground = true;
			monitor.Start ();
		}

		private void Monitor ()
		{
			while ( _running )
			{
				if ( ! _event.WaitOne ( C_POLL_MS, false ) || ! _running )
				{
					continue;
				}

				if ( _handling )
				{
					Interlocked.Increment ( ref _missedEvents );
					continue;
				}

				_handling = true;
				ThreadPool.QueueUserWorkItem ( new WaitCallback ( RaiseNetworkEvent ) );
			}
		}

		private void RaiseNetworkEvent ( object state )
		{
			try
			{
				Thread.Sleep ( _delaySeconds * 1000 );
				if ( _running && NetworkEvent != null )
				{
					NetworkEvent ( this, new NetworkEventArgs ( NetworkEventType.Connected, _userData, _missedEvents ) );
				}
			}
			finally
			{
				_handling = false;
			}
		}

		public void StopMonitor ()
		{
			_running = false;
			_event.Close ();
		}
	}

	public class RunAtEventMonitor : EventMonitor
	{
		public RunAtEventMonitor ( object userData, string eventName, int delaySeconds, string exeFile, NotificationEvent notificationEvent )
			: base ( userData, eventName, delaySeconds )
		{
		}
	}

	public enum NdisNotificationType
	{
		PnPDeviceAdded
	}

	public class AdapterNotificationArgs : EventArgs
	{
		public string AdapterName = "";
		public NdisNotificationType NotificationType;
	}

	public class AdapterStatusMonitor
	{
		public static readonly AdapterStatusMonitor NDISMonitor = new AdapterStatusMonitor ();

		public event EventHandler AdapterNotification;

		private AAD.Utility.CF.Threading.ThreadState _monitorState = AAD.Utility.CF.Threading.ThreadState.Stopped;

		public AAD.Utility.CF.Threading.ThreadState MonitorState
		{
			get { return _monitorState; }
		}

		public void StartStatusMonitoring ()
		{
			_monitorState = AAD.Utility.CF.Threading.ThreadState.Running;
		}

		public void StopStatusMonitoring ()
		{
			_monitorState = AAD.Utility.CF.Threading.ThreadState.Stopped;
		}
	}
}
