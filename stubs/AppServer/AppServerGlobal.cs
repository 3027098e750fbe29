// Stand-in for the application server's IAppServerGlobal: it hands out its one data-exchange
// service by type name.
namespace Torretra.AppServer.Stub
{
    using System;

    using Torretra.MWS.Common.Interfaces;

    public class AppServerGlobal : IAppServerGlobal
    {
        private readonly object service;

        public AppServerGlobal(object service)
        {
            this.service = service;
        }

        //******************************************************************
        public object GetRemoteService(string serviceType)
        {
            // The service when it is of the assembly-qualified type named, otherwise null.
            Type type = Type.GetType(serviceType, false);
            return type != null && type.IsInstanceOfType(this.service) ? this.service : null;
        }
    }
}
