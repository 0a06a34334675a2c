// Stand-in for the maker's AAD.Utility library, which can't be had: Windows CE named events.
// Mono's named events don't cross processes, so an event is a folder under the temp folder:
// a file "holder.<pid>.<id>" for each open handle, "set" while it is signalled, "auto" for AutoReset.
// As on Windows, the event exists while a live process holds a handle to it.
using System;
using System.Diagnostics;
using System.IO;

namespace AAD.Utility.CF.Threading
{
	public enum EventResetMode
	{
		AutoReset,
		ManualReset
	}

	public enum ThreadState
	{
		Running,
		Stopped
	}

	public class EventWaitHandle
	{
		private static readonly string C_EVENTS_PATH = Path.Combine ( Path.GetTempPath (), "AAD.Utility.Events" );
		private const int C_POLL_MS = 50;

		private string _folder;
		private string _holder;

		public EventWaitHandle ( bool initialState, EventResetMode mode, string name, out bool createdNew )
		{
			_folder = Path.Combine ( C_EVENTS_PATH, name );
			createdNew = ! IsHeld ( _folder );
			if ( createdNew )
			{
				// What a dead process left behind is not the event
				if ( Directory.Exists ( _folder ) )
				{
					Directory.Delete ( _folder, true );
				}
				Directory.CreateDirectory ( _folder );
				if ( mode == EventResetMode.AutoReset )
				{
					File.Create ( Path.Combine ( _folder, "auto" ) ).Close ();
				}
			}
			Hold ();
			if ( createdNew && initialState )
			{
				Set ();
			}
		}

		private EventWaitHandle ( string folder )
		{
			_folder = folder;
			Hold ();
		}

		public static EventWaitHandle OpenExisting ( string name )
		{
			string folder = Path.Combine ( C_EVENTS_PATH, name );
			if ( ! IsHeld ( folder ) )
			{
				throw new FileNotFoundException ( "No such event", name );
			}
			return new EventWaitHandle ( folder );
		}

		private void Hold ()
		{
			_holder = Path.Combine ( _folder, string.Format ( "holder.{0}.{1}", Process.GetCurrentProcess ().Id, Guid.NewGuid () ) );
			File.Create ( _holder ).Close ();
		}

		private static bool IsHeld ( string folder )
		{
			if ( ! Directory.Exists ( folder ) )
			{
				return false;
			}

			foreach ( string holder in Directory.GetFiles ( folder, "holder.*" ) )
			{
				if ( IsProcessAlive ( int.Parse ( Path.GetFileName ( holder ).Split ( '.' ) [ 1 ] ) ) )
				{
					return true;
				}
			}
			return false;
		}

		private static bool IsProcessAlive ( int pid )
		{
			try
			{
				return ! Process.GetProcessById ( pid ).HasExited;
			}
			catch
			{
				return false;
			}
		}

		public void Set ()
		{
			File.Create ( Path.Combine ( _folder, "set" ) ).Close ();
		}

		public void Reset ()
		{
			File.Delete ( Path.Combine ( _folder, "set" ) );
		}

		// An AutoReset event is taken by renaming "set" away, which only one waiter can do
		private bool TryTake ()
		{
			string setFile = Path.Combine ( _folder, "set" );
			if ( ! File.Exists ( Path.Combine ( _folder, "auto" ) ) )
			{
				return File.Exists ( setFile );
			}

			try
			{
				string taken = setFile + "." + Guid.NewGuid ();
				File.Move ( setFile, taken );
				File.Delete ( taken );
				return true;
			}
			catch ( IOException )
			{
				return false;
			}
		}

		public bool WaitOne ()
		{
			return WaitOne ( -1, false );
		}

		public bool WaitOne ( int milliseconds, bool exitContext )
		{
			Stopwatch elapsed = Stopwatch.StartNew ();
			while ( ! TryTake () )
			{
				if ( milliseconds >= 0 && elapsed.ElapsedMilliseconds >= milliseconds )
				{
					return false;
				}
				System.Threading.Thread.Sleep ( C_POLL_MS );
			}
			return true;
		}

		public void Close ()
		{
			File.Delete ( _holder );
			if ( ! IsHeld ( _folder ) )
			{
				try
				{
					Directory.Delete ( _folder, true );
				}
				catch ( IOException )
				{
				}
			}
		}
	}
}
