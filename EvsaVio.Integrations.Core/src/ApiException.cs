using System;

namespace EvsaVio.Integrations.Core
{
    /// <summary>Thrown by ApiClient when a EvsaVio API call fails.</summary>
    public class ApiException : Exception
    {
        /// <summary>
        /// Message carries the HTTP status, the endpoint and up to 300 characters of the response
        /// body.
        /// </summary>
        public ApiException(string message) : base(message) { }
    }
}
