using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Taldario.Native {
    static class Data {
        public static Dictionary<string, object> Object(params object[] pairs) {
            var value = new Dictionary<string, object>();
            // Pairs are key then value, so an odd-length array throws on the missing value, and a
            // repeated key throws from Add.
            for (var index = 0; index < pairs.Length; index += 2) value.Add((string) pairs[index], pairs[index + 1]);
            return value;
        }

        public static string Text(Dictionary<string, object> data, string key, string fallback = "") {
            object value;
            // A missing key or a null value yields the fallback.
            return data.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : fallback;
        }

        public static Dictionary<string, object> Map(Dictionary<string, object> data, string key) {
            object value;
            return data.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>) value : new Dictionary<string, object>();
        }

        public static bool Flag(Dictionary<string, object> data, string key) {
            object value;
            // Only a real boolean true counts. Strings such as "true" and numbers read as false.
            return data.TryGetValue(key, out value) && value is bool && (bool) value;
        }

        public static object[] Items(Dictionary<string, object> data, string key) {
            object value;
            return data.TryGetValue(key, out value) && value is IList ? ((IList) value).Cast<object>().ToArray() : new object[0];
        }

        public static string Encode(object value) {
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Serialize(value);
        }
        public static Dictionary<string, object> Decode(string value) {
            return new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(value) ?? new Dictionary<string, object>();
        }
        public static string Now() {
            return DateTime.UtcNow.ToString("o");
        }
        public static string Hash(byte[] bytes) {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
    }

    sealed class TransportError : InvalidOperationException {
        public readonly int Status;
        public TransportError(int status, string message) : base(message) { Status = status; }
    }

    sealed class Transport : ITransport, IDisposable {
        readonly HttpClient http;
        public string Origin { get; private set; }

        public Transport(string origin) {
            var uri = new Uri(origin);
            // Plain HTTP is allowed only for a loopback host. The origin must be bare: no path
            // beyond "/", user info, query or fragment, so every request path is set solely by
            // Request.
            if (uri.Scheme != "https" && !(uri.Scheme == "http" && uri.IsLoopback) || uri.AbsolutePath != "/" || uri.UserInfo != "" || uri.Query != "" || uri.Fragment != "")
                throw new ArgumentException("Sunucu adresi HTTPS olmali.");
            Origin = uri.GetLeftPart(UriPartial.Authority);
            // Redirects are not followed, so a redirecting reply is treated as a failure rather
            // than followed to another host. Responses larger than 24 MiB fail.
            http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri(Origin), Timeout = TimeSpan.FromSeconds(90), MaxResponseContentBufferSize = 24L * 1024L * 1024L };
        }

        async Task<byte[]> Request(string path, Dictionary<string, object> body, string authorization, CancellationToken token) {
            // Only paths under /api/ on the fixed origin can be requested.
            if (!path.StartsWith("/api/", StringComparison.Ordinal)) throw new ArgumentException("API adresi gecersiz.");
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, path)) {
                if (body != null) request.Content = new StringContent(Data.Encode(body), Encoding.UTF8, "application/json");
                if (authorization != "") request.Headers.Authorization = System.Net.Http.Headers.AuthenticationHeaderValue.Parse(authorization);
                request.Headers.UserAgent.ParseAdd("TALDARIO-Native/0.6.11");
                using (var response = await http.SendAsync(request, token).ConfigureAwait(false)) {
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode) {
                        var message = "Sunucu HTTP " + (int) response.StatusCode + " yaniti verdi.";
                        // A JSON "error" field replaces the generic status message. Bodies that
                        // are not a JSON object keep the generic message.
                        try { message = Data.Text(Data.Decode(Encoding.UTF8.GetString(bytes)), "error", message); }
                        catch (ArgumentException) {} catch (InvalidOperationException) {} catch (InvalidCastException) {}
                        throw new TransportError((int) response.StatusCode, message);
                    }
                    return bytes;
                }
            }
        }

        public async Task<Dictionary<string, object>> Send(string path, Dictionary<string, object> body, string authorization, CancellationToken token) {
            var data = Data.Decode(Encoding.UTF8.GetString(await Request(path, body, authorization, token).ConfigureAwait(false)));
            // A reply that decodes but lacks "ok": true is treated as a failure even when its HTTP
            // status was a success.
            if (!Data.Flag(data, "ok")) throw new InvalidOperationException(Data.Text(data, "error", "Sunucu yaniti gecersiz."));
            return data;
        }

        public Task<byte[]> Download(string path, string authorization, CancellationToken token) {
            return Request(path, null, authorization, token);
        }

        public void Dispose() { http.Dispose(); }
    }

    sealed class StateStore {
        public readonly string Root;
        readonly DataProtectionScope protection;
        public StateStore(string root, DataProtectionScope scope = DataProtectionScope.CurrentUser) {
            Root = Path.GetFullPath(root);
            protection = scope;
        }

        public Dictionary<string, object> Read(string name) {
            var path = Path.Combine(Root, name);
            if (!File.Exists(path)) return new Dictionary<string, object>();
            // An absent file reads as an empty map. Data protected under another user or scope
            // makes Unprotect throw rather than return data.
            return Data.Decode(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), null, protection)));
        }

        public void Save(string name, Dictionary<string, object> data) {
            Directory.CreateDirectory(Root);
            var final = Path.Combine(Root, name);
            var staging = final + ".new";
            var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Data.Encode(data)), null, protection);
            using (var stream = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None)) {
                stream.Write(protectedBytes, 0, protectedBytes.Length);
                // Flush(true) writes the bytes to disk before the swap, so a crash cannot leave an
                // empty file in place of the state.
                stream.Flush(true);
            }
            // File.Replace swaps the staged file over the old one, so a reader sees either the
            // full old state or the full new state. File.Move is used only when no state file
            // exists yet.
            if (File.Exists(final)) File.Replace(staging, final, null);
            else File.Move(staging, final);
        }

        /// <summary>
        /// The job id is hashed, so any id yields a fixed-length, path-safe name. For example,
        /// every id maps to "job-" plus 64 hex characters plus ".bin".
        /// </summary>
        public string JobFile(string id) {
            return "job-" + Data.Hash(Encoding.UTF8.GetBytes(id)) + ".bin";
        }
    }

    sealed class LocalServicePolicy {
        public const string Release = "0.6.3-service";
        public readonly string Server;
        public readonly bool AllowWrites;
        public readonly bool TrustCertificate;

        public LocalServicePolicy(string server, bool allowWrites, bool trustCertificate) {
            var machineNamed = "lpc:" + Environment.MachineName;
            // Accepts only "lpc:" plus this machine's name, alone or followed by a backslash and
            // an instance name that starts with a letter and has at most 16 letters, digits or
            // underscores. Any other value, including null, throws.
            if (!string.Equals(server, machineNamed, StringComparison.OrdinalIgnoreCase) && (server == null || !server.StartsWith(machineNamed + "\\", StringComparison.OrdinalIgnoreCase) || !Regex.IsMatch(server.Substring(machineNamed.Length + 1), @"\A[A-Za-z][A-Za-z0-9_]{0,15}\z")))
                throw new ArgumentException("Servis yalniz bu bilgisayardaki acikca secilmis SQL ornegine baglanir.");
            Server = server;
            AllowWrites = allowWrites;
            TrustCertificate = trustCertificate;
        }

        public string[] Capabilities {
            get {
                return new[] { "system.inventory", "eta.sql.read", "eta.sql.scoped_read", "eta.sql.catalog" }
                    .Concat(AllowWrites ? new[] { "eta.sql.write", "eta.accounting.voucher", "eta.accounting.document_check.v1", "eta.accounting.rules.v2" } : new string[0]).ToArray();
            }
        }

        public void Apply(Dictionary<string, object> config) {
            // When the stored server differs from the policy server, the company source chosen for
            // the old server is dropped so it is not reused against another instance.
            if (!string.Equals(Data.Text(config, "sql_server"), Server, StringComparison.OrdinalIgnoreCase)) config.Remove("company_source");
            config["sql_server"] = Server;
            // An empty string means the certificate is not trusted for any server.
            config["sql_trusted_server"] = TrustCertificate ? Server : "";
        }

        public void Check(string type, Dictionary<string, object> payload) {
            var write = type == "eta.sql.write" || type == "eta.accounting.voucher";
            // Read and catalog task types always pass. The two write types pass only when
            // AllowWrites is set. Every other type, including the advertised voucher check and
            // rules types, is rejected.
            if (!new[] { "system.inventory", "eta.sql.connect", "eta.sql.catalog", "eta.sql.companies", "eta.sql.discover", "eta.sql.query" }.Contains(type) && (!write || !AllowWrites))
                throw new ArgumentException("Bu servis icin gorev izni yok; yazma yerel kurulumda ayrica acilmalidir.");
            // A task may repeat the server or certificate setting but never change it. The server
            // comparison ignores case, matching the policy's own check.
            if (payload.ContainsKey("server") && !string.Equals(Data.Text(payload, "server"), Server, StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("SQL hedefi web goreviyle degistirilemez.");
            if (payload.ContainsKey("trust_certificate") && Data.Flag(payload, "trust_certificate") != TrustCertificate)
                throw new ArgumentException("Sertifika ilkesi web goreviyle degistirilemez.");
            // A query must name its source table, so the service never runs a query without one.
            if (type == "eta.sql.query" && !payload.ContainsKey("source_table")) throw new ArgumentException("Servis sorgusu dogrulanan tek kaynak tabloyla sinirli olmalidir.");
        }
    }
}
