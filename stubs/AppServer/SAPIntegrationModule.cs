// Stand-in for the application server's part in the ASP.NET pipeline: it hands WSDL requests and
// SOAP calls to WebServicesHelper and completes the requests that were handled.
namespace Torretra.AppServer.Stub
{
    using System;
    using System.Web;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.WebServices;

    public class SAPIntegrationModule : IHttpModule
    {
        private IAppServerGlobal appServer;

        public void Init(HttpApplication application)
        {
            this.appServer = new AppServerGlobal(new DataExchangeService(HttpRuntime.AppDomainAppPath));
            application.BeginRequest += this.OnBeginRequest;
        }

        public void Dispose()
        {
        }

        //******************************************************************
        private void OnBeginRequest(object sender, EventArgs e)
        {
            HttpApplication application = (HttpApplication)sender;
            bool handled = false;

            if (WebServicesHelper.IsCanWsdlRequestHandled(this.appServer, application.Request))
            {
                handled = WebServicesHelper.HandleWsdlRequest(this.appServer, application.Context);
            }
            else if (WebServicesHelper.IsCanAsmxRequestHandled(this.appServer, application.Request))
            {
                handled = WebServicesHelper.HandleAsmxRequest(this.appServer, application.Context);
            }

            if (handled)
            {
                application.CompleteRequest();
            }
        }
    }
}
