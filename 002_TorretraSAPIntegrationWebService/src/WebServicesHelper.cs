/*
 * Public entry points that hosting code calls to test whether a request belongs to this
 * integration and to dispatch it. Both checks fetch the exchange service from the application
 * server by its type string. They then ask whether the contract named by the URL's last segment is
 * a server contract; the WSDL check also requires a GET with a bare wsdl query. The handlers and
 * RequestRemouteAsmx each create a router for a single call and dispose it after the call returns.
 */
namespace Torretra.SAPIntegration.WebServices
{
    using System;
    using System.Globalization;
    using System.Web;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.Interfaces;

    public class WebServicesHelper
    {
        internal static string SAPServiceType
        {
            get
            {
                // Assembly-qualified name, with the type's full name before the comma and the
                // assembly name after it, passed to GetRemoteService.
                return "Torretra.SAPIntegration.Interfaces.ISAPDataExchangeService,Torretra.SAPIntegration.Interfaces";
            }
        }

        //******************************************************************
        public static bool IsCanAsmxRequestHandled(
            IAppServerGlobal appServer, 
            HttpRequest request)
        {
            bool retVal = false;

            // A null application server or request yields false instead of throwing; so does an
            // unavailable service.
            if (!object.Equals(appServer, null) && !object.Equals(request, null))
            {
                ISAPDataExchangeService remoteSvc =
                    (ISAPDataExchangeService)appServer.GetRemoteService(SAPServiceType);
                if (!object.Equals(remoteSvc, null))
                {
                    try
                    {
                        retVal = remoteSvc.IsContractServer(GetContractID(request.Url));
                    }
                    finally
                    {
                        remoteSvc = null;
                    }
                }
            }

            return retVal;
        }

        //******************************************************************
        public static bool IsCanWsdlRequestHandled(
            IAppServerGlobal appServer, 
            HttpRequest request)
        {
            bool retVal = false;

            if (!object.Equals(appServer, null) && 
                !object.Equals(request, null) &&
                IsGetRequest(request))
            {
                // The null key collects query parts that have no '='. So ?wsdl and ?WSDL match,
                // while ?wsdl=1 stores wsdl as a key and yields null.
                string qs = request.QueryString[null];

                retVal =    !string.IsNullOrEmpty(qs) &&
                            string.Compare(qs, "wsdl", true, CultureInfo.InvariantCulture) == 0;
                if (retVal)
                {
                    ISAPDataExchangeService remoteSvc =
                        (ISAPDataExchangeService)appServer.GetRemoteService(SAPServiceType);

                    retVal = !object.Equals(remoteSvc, null);
                    if (retVal)
                    {
                        try
                        {
                            retVal = remoteSvc.IsContractServer(GetContractID(request.Url));
                        }
                        finally
                        {
                            remoteSvc = null;
                        }
                    }
                }
            }

            return retVal;
        }

        //******************************************************************
        public static bool HandleWsdlRequest(IAppServerGlobal appServer, HttpContext context)
        {
            using (WsdlRouter router = new WsdlRouter(appServer))
            {
                return router.RouteRequestAndSendReply(context);
            }
        }

        //******************************************************************
        public static bool HandleAsmxRequest(IAppServerGlobal appServer, HttpContext context)
        {
            using (SoapServerRouter router = new SoapServerRouter(appServer))
            {
                return router.RouteRequestAndSendReply(context);
            }
        }

        //******************************************************************
        public static string RequestRemouteAsmx(
                        IAppServerGlobal appServer, 
                        ISAPDataExchangeService sapService,
                        string contractID, 
                        string operation, 
                        string message)
        {
            // A non-null sapService is used as given; null makes the base constructor fetch one
            // from appServer.
            using (SoapClientRouter router = new SoapClientRouter(appServer, sapService))
            {
                return router.SendRequestAndRouteReply(contractID, operation, message);
            }
        }

        //******************************************************************
        internal static bool IsGetRequest(HttpRequest request)
        {
            return StringComparer.OrdinalIgnoreCase.Compare(request.HttpMethod, "GET") == 0;
        }

        //******************************************************************
        internal static string GetContractID(Uri uri)
        {
            return uri.Segments[uri.Segments.Length - 1];
        }
    }
}
