using System;

namespace Google.Play.Games.Service.GatewayClient.Api {
    /// <summary>
    /// Exception thrown when the PC ID is unavailable.
    /// </summary>
    public class PcIdUnavailableException : System.InvalidOperationException {
        /// <summary>
        /// Constructor
        /// </summary>
        public PcIdUnavailableException() {
        }
    }
}
