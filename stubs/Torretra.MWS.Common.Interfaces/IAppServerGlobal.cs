// Stand-in: the declaration of the application server's IAppServerGlobal, which belongs to the
// server that loads this product and can't be had here. Only the member that is called is declared.
namespace Torretra.MWS.Common.Interfaces
{
    public interface IAppServerGlobal
    {
        /// <summary>
        /// The service of the given assembly-qualified type name, or null.
        /// </summary>
        object GetRemoteService(string serviceType);
    }
}
