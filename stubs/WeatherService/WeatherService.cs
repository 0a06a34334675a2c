// Stand-in for the weather SOAP service, which can't be had: answers the calls of WeatherData
// (GetCurrentObservation, GetForecast) as SOAP 1.1 on a local HttpListener prefix. The answer to
// a call for a city is the file <data folder>/<call>_<cityID>.xml; a city without it, or wrong
// ServiceCredentials, gets a SOAP fault.
// Usage: WeatherService.exe <prefix, e.g. http://127.0.0.1:8080/> <user> <password> <data folder>
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace WeatherServiceStub
{
	public class WeatherService
	{
		private const string C_SOAP_NS = "http://schemas.xmlsoap.org/soap/envelope/";
		private const string C_SERVICE_NS = "http://elnedor.com/service/";

		private HttpListener _listener = new HttpListener ();
		private string _user;
		private string _password;
		private string _dataFolder;

		public WeatherService ( string prefix, string user, string password, string dataFolder )
		{
			_listener.Prefixes.Add ( prefix );
			_user = user;
			_password = password;
			_dataFolder = dataFolder;
		}

		static void Main ( string [] args )
		{
			new WeatherService ( args [ 0 ], args [ 1 ], args [ 2 ], args [ 3 ] ).Start ();
			Console.WriteLine ( "Weather service stand-in listening on {0}", args [ 0 ] );
			Thread.Sleep ( Timeout.Infinite );
		}

		public void Start ()
		{
			_listener.Start ();
			Thread listen = new Thread ( new ThreadStart ( Listen ) );
			listen.IsBackground = true;
			listen.Start ();
		}

		public void Stop ()
		{
			_listener.Close ();
		}

		private void Listen ()
		{
			while ( _listener.IsListening )
			{
				try
				{
					Answer ( _listener.GetContext () );
				}
				catch ( Exception ex )
				{
					Console.WriteLine ( ex.Message );
				}
			}
		}

		private void Answer ( HttpListenerContext context )
		{
			string call = null;
			string result = null;
			string fault = null;
			try
			{
				XmlDocument request = new XmlDocument ();
				request.Load ( context.Request.InputStream );
				XmlNamespaceManager ns = new XmlNamespaceManager ( request.NameTable );
				ns.AddNamespace ( "soap", C_SOAP_NS );
				ns.AddNamespace ( "w", C_SERVICE_NS );

				XmlNode credentials = request.SelectSingleNode ( "/soap:Envelope/soap:Header/w:ServiceCredentials", ns );
				if ( credentials == null || credentials.SelectSingleNode ( "w:User", ns ).InnerText != _user
					|| credentials.SelectSingleNode ( "w:Password", ns ).InnerText != _password )
				{
					throw new Exception ( "Invalid service credentials" );
				}

				XmlNode body = request.SelectSingleNode ( "/soap:Envelope/soap:Body/w:*", ns );
				call = body.LocalName;
				string cityID = body.SelectSingleNode ( "w:cityID", ns ).InnerText;
				string answerFile = Path.Combine ( _dataFolder, string.Format ( "{0}_{1}.xml", call, cityID ) );
				if ( ! File.Exists ( answerFile ) )
				{
					throw new Exception ( string.Format ( "No {0} for city {1}", call, cityID ) );
				}
				result = File.ReadAllText ( answerFile );
			}
			catch ( Exception ex )
			{
				fault = ex.Message;
				context.Response.StatusCode = 500;
			}

			context.Response.ContentType = "text/xml; charset=utf-8";
			XmlWriterSettings settings = new XmlWriterSettings ();
			settings.Encoding = new UTF8Encoding ( false );
			using ( XmlWriter writer = XmlWriter.Create ( context.Response.OutputStream, settings ) )
			{
				writer.WriteStartElement ( "soap", "Envelope", C_SOAP_NS );
				writer.WriteStartElement ( "soap", "Body", C_SOAP_NS );
				if ( fault == null )
				{
					writer.WriteStartElement ( call + "Response", C_SERVICE_NS );
					writer.WriteElementString ( call + "Result", C_SERVICE_NS, result );
					writer.WriteEndElement ();
				}
				else
				{
					writer.WriteStartElement ( "soap", "Fault", C_SOAP_NS );
					writer.WriteElementString ( "faultcode", "soap:Client" );
					writer.WriteElementString ( "faultstring", fault );
					writer.WriteEndElement ();
				}
				writer.WriteEndDocument ();
			}
			context.Response.Close ();
		}
	}
}
