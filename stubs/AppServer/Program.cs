// Stand-in for the application server's outgoing part: sends a message file for a client contract's
// operation with WebServicesHelper.RequestRemouteAsmx and prints the reply.
namespace Torretra.AppServer.Stub
{
    using System;
    using System.IO;

    using Torretra.SAPIntegration.WebServices;

    public class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 3)
            {
                Console.Error.WriteLine("Usage: Torretra.AppServer.Stub.exe <contract> <operation> <message file>");
                return 2;
            }

            try
            {
                // The application root is the parent of bin/.
                DataExchangeService service = new DataExchangeService(
                                                Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\')));
                Console.WriteLine(WebServicesHelper.RequestRemouteAsmx(
                                    new AppServerGlobal(service), service, args[0], args[1], File.ReadAllText(args[2])));
                return 0;
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception.Message);
                return 1;
            }
        }
    }
}
