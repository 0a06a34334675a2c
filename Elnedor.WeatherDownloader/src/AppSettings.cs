/*
 * Loads key=value lines from a settings file beside the exe into a static Hashtable on first use,
 * and exposes typed properties that look a key up and parse it on every read, falling back to a
 * built-in default when the key is absent. Lines starting with # and lines whose first '=' is at
 * position 0 or missing are skipped, and a repeated key keeps its last value. ForceReloadSettings
 * re-reads the file and swaps in the new table. Because parsing happens per read, a malformed
 * number or boolean throws at the caller of that property, not at load time.
 */
using System;
using System.Collections;
using System.IO;

namespace Elnedor.WeatherDownloader
{
	public class AppSettings
	{
		private const string C_SETTINGS_FILE = "WeatherDownloader.settings";

		/// <summary>
		/// Null until the first GetSetting or ForceReloadSettings call; afterwards only ever
		/// replaced as a whole table.
		/// </summary>
		private static Hashtable _settings = null;

		// Reads the settings file beside the exe; a missing file leaves every setting at its default
		public static void ForceReloadSettings ()
		{
			Hashtable settings = new Hashtable ();
			try
			{
				foreach ( string line in File.ReadAllLines ( FileUtils.GetExeFilename ( C_SETTINGS_FILE ) ) )
				{
					int separator = line.IndexOf ( '=' );
					// For "Cities = 1,2" the separator is 7, giving key "Cities" and value "1,2";
					// "=x" has separator 0 and is dropped because its key would be empty.
					if ( ! line.StartsWith ( "#" ) && separator > 0 )
					{
						settings [ line.Substring ( 0, separator ).Trim () ] = line.Substring ( separator + 1 ).Trim ();
					}
				}
			}
			catch
			{
			}
			// The new table is built fully before this assignment, so a concurrent reader sees
			// either the old table or the complete new one.
			_settings = settings;
		}

		private static string GetSetting ( string name, string defaultValue )
		{
			if ( _settings == null )
			{
				ForceReloadSettings ();
			}

			// The Hashtable indexer gives null for a missing key, so only absent keys get the
			// default; "LogLevel=" yields "" and int.Parse then throws.
			string value = _settings [ name ] as string;
			return ( value == null ) ? defaultValue : value;
		}

		public static int LogLevel
		{
			get { return int.Parse ( GetSetting ( "LogLevel", Logging.C_LOGLEVEL_INFO.ToString () ) ); }
		}

		public static int CradleWaitSeconds
		{
			get { return int.Parse ( GetSetting ( "CradleWaitSeconds", "5" ) ); }
		}

		public static int NetworkWaitSeconds
		{
			get { return int.Parse ( GetSetting ( "NetworkWaitSeconds", "5" ) ); }
		}

		public static int PhoneWaitSeconds
		{
			get { return int.Parse ( GetSetting ( "PhoneWaitSeconds", "5" ) ); }
		}

		public static bool WeatherUseNetwork
		{
			get { return bool.Parse ( GetSetting ( "WeatherUseNetwork", "true" ) ); }
		}

		public static bool WeatherUsePhone
		{
			get { return bool.Parse ( GetSetting ( "WeatherUsePhone", "true" ) ); }
		}

		public static bool WeatherUseCradle
		{
			get { return bool.Parse ( GetSetting ( "WeatherUseCradle", "true" ) ); }
		}

		public static string [] Cities
		{
			// "1,,2" gives {"1","2"}; entries are not trimmed, so "1, 2" gives " 2". An empty or
			// absent setting gives an empty array, meaning no cities.
			get { return GetSetting ( "Cities", "" ).Split ( new char [] { ',' }, StringSplitOptions.RemoveEmptyEntries ); }
		}

		public static bool IsCityIdInCities ( string cityID )
		{
			// Exact, case-sensitive match against the Cities list, re-split from the settings on
			// each call.
			return Array.IndexOf ( Cities, cityID ) >= 0;
		}

		public static string ServiceUrl
		{
			get { return GetSetting ( "ServiceUrl", "" ); }
		}

		public static string ServiceUser
		{
			get { return GetSetting ( "ServiceUser", "" ); }
		}

		public static string ServicePassword
		{
			get { return GetSetting ( "ServicePassword", "" ); }
		}

		public static int CacheStaleMinutes
		{
			get { return int.Parse ( GetSetting ( "CacheStaleMinutes", "30" ) ); }
		}
	}
}
