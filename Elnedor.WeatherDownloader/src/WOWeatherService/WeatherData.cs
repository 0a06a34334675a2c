/*
 * SOAP client for the weather web service, plus the credentials header it sends. WeatherData
 * inherits the HTTP transport from SoapHttpClientProtocol and sets its endpoint in the
 * constructor. Each operation has a blocking call and a Begin/End pair naming the same operation,
 * and each returns the first element of the response as a string. The current-observation,
 * forecast and combined calls carry the header held in ServiceCredentialsValue, while the
 * code-version call carries none.
 */
using System;
using System.Xml.Serialization;

namespace Elnedor.WeatherDownloader.WOWeatherService
{
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	[System.ComponentModel.DesignerCategoryAttribute("code")]
	[System.Web.Services.WebServiceBindingAttribute(Name="WeatherDataSoap", Namespace="http://elnedor.com/service/")]

	public class WeatherData : System.Web.Services.Protocols.SoapHttpClientProtocol {
        /// <summary>
        /// Holds the header instance. The SoapHeaderAttribute on each data method names the
        /// property that exposes this field, so whatever object is assigned there is serialised
        /// into those requests.
        /// </summary>
        private ServiceCredentials serviceCredentialsValueField;

        public WeatherData()
        {
            this.Url = "https://www.weatherfeed.example/service/weatherdata.asmx";
        }

        public ServiceCredentials ServiceCredentialsValue
        {
            get
            {
                return this.serviceCredentialsValueField;
            }
            set
            {
                this.serviceCredentialsValueField = value;
            }
        }
        /// <summary>
        /// Uses document/literal with wrapped parameters: the request body is an element named
        /// after the operation in the service namespace containing cityID, and the single value in
        /// the response wrapper becomes results[0].
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://elnedor.com/service/GetCurrentObservation", RequestNamespace = "http://elnedor.com/service/", ResponseNamespace = "http://elnedor.com/service/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("ServiceCredentialsValue")]
        public string GetCurrentObservation(int cityID)
        {
            // Invoke takes the operation name and the arguments in declared order. The name must
            // match this method, because the protocol reads this method's attributes to build the
            // message.
            object[] results = this.Invoke("GetCurrentObservation", new object[] {
                        cityID});
            return ((string)(results[0]));
        }

        /// <summary>
        /// Starts the same request without blocking. The matching End method must receive the
        /// IAsyncResult returned here to collect the string or any exception.
        /// </summary>
        public System.IAsyncResult BeginGetCurrentObservation(int cityID, System.AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetCurrentObservation", new object[] {
                        cityID}, callback, asyncState);
        }

        public string EndGetCurrentObservation(System.IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://elnedor.com/service/GetForecast", RequestNamespace = "http://elnedor.com/service/", ResponseNamespace = "http://elnedor.com/service/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("ServiceCredentialsValue")]
        public string GetForecast(int cityID)
        {
            object[] results = this.Invoke("GetForecast", new object[] {
                        cityID});
            return ((string)(results[0]));
        }

        public System.IAsyncResult BeginGetForecast(int cityID, System.AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetForecast", new object[] {
                        cityID}, callback, asyncState);
        }

        public string EndGetForecast(System.IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://elnedor.com/service/GetForecastAndCurrentObservation", RequestNamespace = "http://elnedor.com/service/", ResponseNamespace = "http://elnedor.com/service/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        [System.Web.Services.Protocols.SoapHeaderAttribute("ServiceCredentialsValue")]
        public string GetForecastAndCurrentObservation(int cityID)
        {
            object[] results = this.Invoke("GetForecastAndCurrentObservation", new object[] {
                        cityID});
            return ((string)(results[0]));
        }

        public System.IAsyncResult BeginGetForecastAndCurrentObservation(int cityID, System.AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetForecastAndCurrentObservation", new object[] {
                        cityID}, callback, asyncState);
        }

        public string EndGetForecastAndCurrentObservation(System.IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }

        /// <summary>
        /// This method has no SoapHeaderAttribute, so the call is sent without the credentials
        /// header.
        /// </summary>
        [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://elnedor.com/service/GetServiceCodeVersion", RequestNamespace = "http://elnedor.com/service/", ResponseNamespace = "http://elnedor.com/service/", Use = System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle = System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
        public string GetServiceCodeVersion()
        {
            object[] results = this.Invoke("GetServiceCodeVersion", new object[0]);
            return ((string)(results[0]));
        }

        public System.IAsyncResult BeginGetServiceCodeVersion(System.AsyncCallback callback, object asyncState)
        {
            return this.BeginInvoke("GetServiceCodeVersion", new object[0], callback, asyncState);
        }

        public string EndGetServiceCodeVersion(System.IAsyncResult asyncResult)
        {
            object[] results = this.EndInvoke(asyncResult);
            return ((string)(results[0]));
        }
    }

    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.ComponentModel.DesignerCategoryAttribute("code")]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace = "http://elnedor.com/service/")]
    [System.Xml.Serialization.XmlRootAttribute(Namespace = "http://elnedor.com/service/", IsNullable = false)]
    public class ServiceCredentials : System.Web.Services.Protocols.SoapHeader {
    private string userField;
    private string passwordField;
        public string User {
            get {
                return this.userField;
            }
            set {
                this.userField = value;
            }
        }
        public string Password {
            get {
                return this.passwordField;
            }
            set {
                this.passwordField = value;
            }
        }
    }
}
