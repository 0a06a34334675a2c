/*
 * Appends timestamped lines to WeatherDownloader.txt beside the assembly, filtered by the
 * configured log level. Higher numbers are more severe, and a line is written when its level is at
 * least AppSettings.LogLevel. With LogLevel 3, warning, error and critical lines are kept while
 * info and detailed-info lines are dropped.
 */
using System;
using System.IO;
using AAD.Utility;

namespace Elnedor.WeatherDownloader
{
	public class Logging
	{
		public static int C_LOGLEVEL_CRITICAL	= 5;
		public static int C_LOGLEVEL_ERROR		= 4;
		public static int C_LOGLEVEL_WARNING	= 3;
		public static int C_LOGLEVEL_INFO		= 2;
		public static int C_LOGLEVEL_DETAILED_INFO	= 1;

		private static string _logfilename = "";

		static Logging()
		{
			_logfilename = GetLogFilename ();
		}

		public static string GetLogFilename ()
		{
			return Path.Combine ( AssemblyResources.GetAssemblyLocation (), "WeatherDownloader.txt" );
		}

		public static void WriteLineToLog ( int level, string message )
		{
			// The file name string, set once in the static constructor, serves as the lock that
			// serialises writers. The file is opened in append mode for each line and closed
			// afterwards, and failures to open or write it are swallowed.
			lock ( _logfilename )
			{
				if ( level < AppSettings.LogLevel )
				{
					return;
				}

				FileStream logStream = null;
				try
				{
					logStream = new FileStream ( _logfilename, FileMode.Append, FileAccess.Write, FileShare.Read );
					StreamWriter writer = new StreamWriter ( logStream );

					// On Device File Writing, we will give you a string with zero 
					// in it, oops
					// OSStream writes 16 bit NULLs as {0, 32}
					writer.WriteLine ( message.Replace('\x0', ' ') );
					writer.Flush ();
				}
				catch
				{
				}
				finally
				{
					if ( logStream != null )
					{
						logStream.Close ();
					}
				}
			}
		}

		private static string GetTimestamp ( DateTime t )
		{
			// Day, abbreviated month and 24-hour time, with no year.
			return t.ToString ( "dd MMM HH:mm:ss" );
		}

		public static void WriteLineToLogTimed ( int level, string message )
		{
			WriteLineToLog ( level, string.Format ( "{0} {1}", GetTimestamp ( DateTime.Now ), message ) );
		}

		public static void WriteExceptionLineToLog ( int level, Exception ex )
		{
			WriteLineToLogTimed ( level, string.Format ( "Error ({0}), {1}", ex.GetType().ToString(), ex.Message ) );
		}

		public static void WriteBytesToLogTimed ( int level, string message, byte [] bytes )
		{
			WriteLineToLogTimed ( level, string.Format ( "{0} {1}", message, Cryptor.BytesToPrintableString( bytes ) ) );
		}
	}
}
