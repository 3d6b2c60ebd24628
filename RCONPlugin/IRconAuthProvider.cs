using System.Net;
using System.Security.Cryptography;
using ModuleShared;

namespace RCONPlugin
{
    /// <summary>
    /// Returns true to accept a connection from source with the supplied password.
    /// </summary>
    public interface IRconAuthProvider
    {
        /// <summary>
        /// Called to validate a client
        /// </summary>
        /// <param name="password">the supplied password</param>
        /// <param name="source">the source ip of the connection</param>
        bool Validate(string password, IPEndPoint source);
    }
}
