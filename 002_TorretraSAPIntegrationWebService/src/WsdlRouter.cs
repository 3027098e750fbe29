/*
 * Answers a WSDL request for a server contract by writing the contract's stored description back
 * as UTF-8 XML, with the endpoint URL substituted in. If the contract named by the URL's last
 * segment is not a server contract, it returns false and writes nothing, leaving the request to
 * the caller.
 */
namespace Torretra.SAPIntegration.WebServices
{
    using System;
    using System.Web;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.Interfaces;

    internal sealed class WsdlRouter : SoapRouterBase
    {
        public WsdlRouter(IAppServerGlobal appServer)
            : base(appServer)
        {
        }

        //******************************************************************
        protected override bool CanProcessContract(string contractID)
        {
            return this.SAPService.IsContractServer(contractID);
        }

        //******************************************************************
        public override bool RouteRequestAndSendReply(HttpContext context)
        {
            Uri uri = context.Request.Url;
            string contractID = WebServicesHelper.GetContractID(uri);

            bool retVal = this.CanProcessContract(contractID);
            if (retVal)
            {
                string description = this.SAPService.GetContractDescription(contractID);
                // The placeholder becomes the request URL without its query. It is
                // attribute-encoded because it lands in an attribute value, so "&" becomes
                // "&amp;".
                description = description.Replace(
                                    "%ServiceObjectURL%",
                                    HttpUtility.HtmlAttributeEncode(
                                            this.GetServiceObjectURL(uri)));

                // Any output already buffered is discarded before the description is written.
                this.WriteUtf8XmlString(context.Response, description);
            }

            return retVal;
        }
    }
}
