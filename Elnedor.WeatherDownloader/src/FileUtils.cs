/*
 * Builds the paths of the weather cache, a Weather\Data folder under the assembly's location
 * holding XML files per city, and answers questions about it. Cache files are named c_<cityID>.xml
 * for current conditions and f_<cityID>.xml for forecasts. GetCityIDFromFilename reverses that
 * prefix so that RemoveForcastsForCitiesNotInCurrentGroup can delete files for cities no longer
 * configured. The last-updated helpers return DateTime.MinValue when there is nothing to read.
 */
using System;
using System.IO;
using AAD.Utility;

namespace Elnedor.WeatherDownloader
{
	public class FileUtils
	{
		private const string C_CACHE_PATH = @"Weather\Data";
		private const string C_CACHE_PATH_FMT = @"{0}\{1}_{2}.xml";

		public static string GetCacheFolderPath ()
		{
			return Path.Combine( AssemblyResources.GetAssemblyLocation (), C_CACHE_PATH );
		}

		/// <summary>
		/// For city "123" with curr true this gives Weather\Data\c_123.xml combined with the
		/// assembly location; with curr false it gives f_123.xml.
		/// </summary>
		public static string GetCacheFilename ( string cityID, bool curr )
		{
			string relativePath = string.Format(C_CACHE_PATH_FMT, C_CACHE_PATH, curr ? "c" : "f", cityID);
			return Path.Combine( AssemblyResources.GetAssemblyLocation (), relativePath);
		}

		/// <summary>
		/// Expects a name without extension: "f_123" gives "123". Any name without a c_ or f_
		/// prefix gives the empty string, which callers use to skip the file.
		/// </summary>
		public static string GetCityIDFromFilename ( string filename )
		{
			if ( filename.StartsWith ( "c_" ) || filename.StartsWith ( "f_" ) )
			{
				return filename.Substring ( 2 );
			}

			return "";
		}

		/// <summary>
		/// Returns true only when the folder was missing and has just been created.
		/// </summary>
		public static bool CreateCacheFolder ()
		{
			string path = GetCacheFolderPath ();
			Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "Cache Location: {0}", path ) );

			if ( ! Directory.Exists ( path ) )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_DETAILED_INFO, string.Format ( "Creating folder: {0}", path ) );
				Directory.CreateDirectory ( path );
				return true;
			}

			return false;
		}

		public static DateTime GetCacheFolderLastUpdatedTime ()
		{
			DateTime lastUpdate = DateTime.MinValue;
			string path = GetCacheFolderPath ();

			if ( ! Directory.Exists ( path ) )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_ERROR, "GetCacheFolderLastUpdatedTime: Cache folder does not exist" );
				return lastUpdate;
			}

			string [] files = Directory.GetFiles ( path, "*.xml" );
			if ( files.Length < 1 )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_ERROR, "GetCacheFolderLastUpdatedTime: Cache folder empty" );
				return lastUpdate;
			}

			// A linear scan for the newest last-write time among the XML files; a missing or empty
			// folder has already returned MinValue.
			string newestFile = files [ 0 ];
			foreach ( string file in files )
			{
				if ( File.GetLastWriteTime ( file ) > File.GetLastWriteTime ( newestFile ) )
					newestFile = file;
			}
			lastUpdate = File.GetLastWriteTime ( newestFile );

			Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "GetCacheFolderLastUpdatedTime: {0} {1}", newestFile, lastUpdate.ToString ("U") ) );

			return lastUpdate;
		}

		public static DateTime GetCacheFileLastUpdatedTime ( string strFilename )
		{
			DateTime lastUpdate = DateTime.MinValue;

			if ( !File.Exists ( strFilename ) )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_WARNING, string.Format ( "GetCacheFileLastUpdatedTime: Cache file does not exist: {0}", strFilename ) );
				return lastUpdate;
			}

			lastUpdate = File.GetLastWriteTime ( strFilename );

			Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "GetCacheFileLastUpdatedTime: {0} {1}", strFilename, lastUpdate.ToString ( "U" ) ) );

			return lastUpdate;
		}

		public static void RemoveForcastsForCitiesNotInCurrentGroup ()
		{
			string path = GetCacheFolderPath ();

			if ( ! Directory.Exists ( path ) )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_ERROR, "RemoveForcastsForCitiesNotInCurrentGroup: Cache folder does not exist" );
				return;
			}

			DirectoryInfo di = new DirectoryInfo( path );

			FileInfo [] files = di.GetFiles ( "*.xml" );
			if ( files.Length < 1 )
			{
				Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_ERROR, "RemoveForcastsForCitiesNotInCurrentGroup: Cache folder empty" );
				return;
			}

			// Each file is handled in its own try block, so a failure is logged and the remaining
			// files are still examined. Both the current and forecast files of a removed city
			// match and are deleted.
			foreach ( FileInfo fi in files )
			{
				try
				{
					string cityID = GetCityIDFromFilename ( Path.GetFileNameWithoutExtension ( fi.Name ) );
					if ( cityID == "" )
					{
						continue;
					}

					if ( ! AppSettings.IsCityIdInCities ( cityID ) )
					{
						Logging.WriteLineToLogTimed ( Logging.C_LOGLEVEL_INFO, string.Format ( "Removing city forcast for city no longer in group: {0}", cityID ) );

						File.Delete ( fi.FullName );
					}
				}
				catch (Exception err)
				{
					Logging.WriteExceptionLineToLog ( Logging.C_LOGLEVEL_ERROR, err );
				}
			}
		}
		public static string GetExeFilename ( string exename )
		{
			return Path.Combine ( AssemblyResources.GetAssemblyLocation (), exename );
		}
	}
}
