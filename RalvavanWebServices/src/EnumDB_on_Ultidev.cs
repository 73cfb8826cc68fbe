using System;
using System.Configuration;
using System.Data;
using System.Web.Services;
using System.Web.Services.Protocols;

namespace Ralvavan.WebServices.EnumDB_on_Ultidev
{
	/// <summary>
	/// Web reference proxy for the RALVAVAN server-list web service. The Url is dynamic: it is
	/// read from the program's configuration file (appSettings).
	/// </summary>
	[WebServiceBinding(Name="ServiceSoap", Namespace="http://tempuri.org/")]
	public class Service : SoapHttpClientProtocol
	{
		public Service()
		{
			string urlSetting = ConfigurationManager.AppSettings["Ralvavan.WebServices.EnumDB_on_Ultidev.Service"];
			if(urlSetting != null)
			{
				this.Url = urlSetting;
			}
		}

		// Returns the server list: one table, one row a server (Engine, Prefix, Connection, Site).
		[SoapDocumentMethod("http://tempuri.org/RalvavanSQL", RequestNamespace="http://tempuri.org/", ResponseNamespace="http://tempuri.org/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=SoapParameterStyle.Wrapped)]
		public DataSet RalvavanSQL()
		{
			object[] results = this.Invoke("RalvavanSQL", new object[0]);
			return ((DataSet)(results[0]));
		}
	}
}
