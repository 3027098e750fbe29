/*
 * Serves an incoming SOAP call for a contract that the exchange service exposes as a server. The
 * last segment of the request URL names the contract. Only when the service accepts it is the
 * SOAPAction header turned into an action, the Body markup read and passed to ImportDocument, and
 * the returned markup written back in a new envelope. Any exception is logged and written as a
 * plain-text 500 reply. The return value is true once the contract is accepted, even if a fault
 * follows.
 */
namespace Torretra.SAPIntegration.WebServices
{
    using System;
    using System.Web;

    using Torretra.MWS.Common.Interfaces;
    using Torretra.SAPIntegration.Interfaces;

    internal sealed class SoapServerRouter : SoapRouterBase
    {
        public SoapServerRouter(IAppServerGlobal appServer)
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
            bool retVal = false;

            try
            {
                this.LogMsg("Start to process receive message");

                HttpRequest request = context.Request;
                string contractID = WebServicesHelper.GetContractID(request.Url);
                this.LogMsg(string.Format("Process requested for contract {0}", contractID));

                retVal = this.CanProcessContract(contractID);
                if (retVal)
                {
                    this.LogMsg(string.Format("Contract {0} accepted", contractID));

                    string response = string.Empty;
                    string soapAction = this.GetSoapAction(request);
                    this.LogMsg(string.Format("Action is {0} ", soapAction));

                    // Without a usable SOAPAction header the body is never read, and an empty
                    // reply string is wrapped and sent.
                    if (!string.IsNullOrEmpty(soapAction))
                    {
                        this.LogMsg("Try to read message");
                        string message = this.ReadRequestMessageData(request);
                        // An empty Body skips the import, so the reply is built from an empty
                        // string.
                        if (!string.IsNullOrEmpty(message))
                        {
                            this.LogMsg("Message was read successfully");
                            response = this.SAPService.ImportDocument(
                                                contractID,
                                                soapAction, 
                                                message);
                            this.LogMsg("Message was imported");
                        }
                    }

                    this.LogMsg("Try to send reply message");
                    this.WriteResponseMessageData(context.Response, response);
                }
            }
            catch (Exception exception)
            {
                this.LogException(exception);
                this.WriteException(context.Response, exception);
            }//end try-catch

            return retVal;
        }
    }
}
