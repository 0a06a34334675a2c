/*
 * Extends the active-data-call status notification so that each registry status read can also be
 * logged as a breakdown of its bit flags. GetRegistryValue takes the value from the base class,
 * logs it at the detailed-info level as a number and then as a comma-separated list of the set
 * flags, and returns the base value unchanged. Callers therefore see the same status whether or
 * not the decoding runs.
 */
using System.Text;
using AAD.Utility.CF.Status;

namespace Elnedor.WeatherDownloader
{
	public class DiagnosticPhoneNotification : ActiveDataCallNotification
	{
		/// <summary>
		/// The delay goes straight to the base notification; DownloaderCacheManager passes the
		/// phone wait seconds from the settings.
		/// </summary>
		public DiagnosticPhoneNotification ( int delay )
			: base ( delay )
		{
		}

		protected override object GetRegistryValue ()
		{
			object statusValue = base.GetRegistryValue ();

			// Logging writes a line only when its level is at least AppSettings.LogLevel, so when
			// the detailed level is below that threshold the decoded text would be discarded and
			// the work is skipped.
			if ( Logging.C_LOGLEVEL_DETAILED_INFO < AppSettings.LogLevel )
			{
				return statusValue;
			}

			if ( statusValue != null )
			{
				try
				{
					// The status arrives boxed as an int. Unboxing it as int and then
					// reinterpreting it as uint keeps the high bits. A value of any other type
					// throws here and is swallowed by the empty catch, which leaves only the
					// return.
					uint status = (uint)(int)statusValue;

					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "Phone Status: {0}", status) );

					// Each set bit that has a test appends its label plus a comma and space. For
					// example, status 4128 (0x1020) yields "Radio Present, Active Data Call, "
					// with the trailing separator. Bits without a test add nothing.
					StringBuilder decodedStatus = new StringBuilder ();
					if ( ( status & 0x00000001 ) != 0 ) decodedStatus.Append ( "Sim Full, " );
					if ( ( status & 0x00000002 ) != 0 ) decodedStatus.Append ( "No Sim, " );
					if ( ( status & 0x00000004 ) != 0 ) decodedStatus.Append ( "Invalid Sim, " );
					if ( ( status & 0x00000008 ) != 0 ) decodedStatus.Append ( "Blocked Sim, " );
					if ( ( status & 0x00000010 ) != 0 ) decodedStatus.Append ( "Radio Off, " );
					if ( ( status & 0x00000020 ) != 0 ) decodedStatus.Append ( "Radio Present, " );
					if ( ( status & 0x00000040 ) != 0 ) decodedStatus.Append ( "Ringer Off, " );
					if ( ( status & 0x00000080 ) != 0 ) decodedStatus.Append ( "Line1 Selected, " );
					if ( ( status & 0x00000100 ) != 0 ) decodedStatus.Append ( "Line2 Selected, " );
					if ( ( status & 0x00000200 ) != 0 ) decodedStatus.Append ( "Roaming, " );
					if ( ( status & 0x00000400 ) != 0 ) decodedStatus.Append ( "Call Forwarding Line1, " );
					if ( ( status & 0x00000800 ) != 0 ) decodedStatus.Append ( "Missed Call, " );
					if ( ( status & 0x00001000 ) != 0 ) decodedStatus.Append ( "Active Data Call, " );
					if ( ( status & 0x00002000 ) != 0 ) decodedStatus.Append ( "Call Barring, " );
					if ( ( status & 0x00004000 ) != 0 ) decodedStatus.Append ( "Call On Hold, " );
					if ( ( status & 0x00008000 ) != 0 ) decodedStatus.Append ( "Conference Call, " );
					if ( ( status & 0x00010000 ) != 0 ) decodedStatus.Append ( "Incoming, " );
					if ( ( status & 0x00020000 ) != 0 ) decodedStatus.Append ( "Call Calling, " );
					if ( ( status & 0x00100000 ) != 0 ) decodedStatus.Append ( "GPRS Coverage, " );
					if ( ( status & 0x00200000 ) != 0 ) decodedStatus.Append ( "No Service, " );
					if ( ( status & 0x00400000 ) != 0 ) decodedStatus.Append ( "Searching for Service, " );
					if ( ( status & 0x00800000 ) != 0 ) decodedStatus.Append ( "Home Service, " );
					if ( ( status & 0x10000000 ) != 0 ) decodedStatus.Append ( "1xRTT Coverage, " );
					if ( ( status & 0x20000000 ) != 0 ) decodedStatus.Append ( "Talking, ");
					if ( ( status & 0x40000000 ) != 0 ) decodedStatus.Append ( "Call Forwardning Line2, " );

					Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "Bits: {0}", decodedStatus.ToString () ) );
				}
				catch {}
			}

			return statusValue;
		}

	}
}
