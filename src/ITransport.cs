using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;

namespace Taldario.Native {
    /// Transport layer abstracting the hub connection.
    interface ITransport : IDisposable {
        /// Human-readable origin string.
        string Origin { get; }

        /// Send a payload to the hub and return the response dict.
        Task<Dictionary<string, object>> Send(string path,
            Dictionary<string, object> body, string authorization,
            CancellationToken token);

        /// Fetch raw bytes from the hub (e.g. TTS audio).
        Task<byte[]> Download(string path, string authorization, CancellationToken token);
    }
}
