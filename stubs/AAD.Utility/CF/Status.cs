// Stand-in for the maker's AAD.Utility library, which can't be had: Windows Mobile's State and
// Notification Broker is the device's, so each state value is a file under the temp folder
// (AAD.Utility.Status/Cradle, Phone, WiFi, holding a number, 0x for hex) that a shell sets.
using System;
using System.IO;
using System.Threading;

namespace AAD.Utility.CF.Status
{
	public delegate void ChangeEventHandler ( object sender, ChangeEventArgs args );

	public class ChangeEventArgs : EventArgs
	{
		private object _newValue;

		public ChangeEventArgs ( object newValue )
		{
			_newValue = newValue;
		}

		public object NewValue
		{
			get { return _newValue; }
		}
	}

	public class Notification : IDisposable
	{
		public static readonly string C_STATUS_PATH = Path.Combine ( Path.GetTempPath (), "AAD.Utility.Status" );
		private const int C_POLL_MS = 200;

		public event ChangeEventHandler Changed;

		private string _valueFile;
		private int _delay;
		private ManualResetEvent _stop = new ManualResetEvent ( false );
		private int _lastValue;
		private bool _connected;

		protected Notification ( string valueName, int delay )
		{
			Directory.CreateDirectory ( C_STATUS_PATH );
			_valueFile = Path.Combine ( C_STATUS_PATH, valueName );
			_delay = delay;
		}

		private int ReadValue ()
		{
			try
			{
				string text = File.ReadAllText ( _valueFile ).Trim ();
				return text.StartsWith ( "0x" ) ? Convert.ToInt32 ( text.Substring ( 2 ), 16 ) : int.Parse ( text );
			}
			catch
			{
				return 0;
			}
		}

		protected virtual object GetRegistryValue ()
		{
			return ReadValue ();
		}

		// Nonzero while connected
		protected virtual int ConnectedValue ( int value )
		{
			return value;
		}

		public void StartMonitor ()
		{
			_lastValue = ReadValue ();
			_connected = ConnectedValue ( _lastValue ) != 0;
			Thread monitor = new Thread ( new ThreadStart ( Monitor ) );
			monitor.IsBackground = true;
			monitor.Start ();
		}

		private void Monitor ()
		{
			while ( ! _stop.WaitOne ( C_POLL_MS, false ) )
			{
				int value = ReadValue ();
				if ( value == _lastValue )
				{
					continue;
				}

				_lastValue = value;
				int newValue = ConnectedValue ( (int)GetRegistryValue () );
				if ( ( newValue != 0 ) == _connected )
				{
					continue;
				}

				_connected = ! _connected;
				if ( _stop.WaitOne ( _delay * 1000, false ) )
				{
					return;
				}

				if ( Changed != null )
				{
					Changed ( this, new ChangeEventArgs ( newValue ) );
				}
			}
		}

		public void Dispose ()
		{
			_stop.Set ();
		}
	}

	public class CradleNotification : Notification
	{
		public CradleNotification ( int delay )
			: base ( "Cradle", delay )
		{
		}
	}

	public class WiFiNotification : Notification
	{
		public WiFiNotification ( int delay )
			: base ( "WiFi", delay )
		{
		}
	}

	// The phone's value is its status word, connected while the Active Data Call bit is set
	public class ActiveDataCallNotification : Notification
	{
		public ActiveDataCallNotification ( int delay )
			: base ( "Phone", delay )
		{
		}

		protected override int ConnectedValue ( int value )
		{
			return value & 0x1000;
		}
	}
}
