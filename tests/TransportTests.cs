using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Taldario.Native.Tests {
    public class TransportTests {
        internal static int FreePort() {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint) probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        // Answers one request on loopback with the given status and body, and keeps what was asked.
        static async Task<T> Answer<T>(int status, string body, Func<Transport, Task<T>> call, List<string> seen = null) {
            var origin = "http://127.0.0.1:" + FreePort();
            using (var listener = new HttpListener())
            using (var transport = new Transport(origin)) {
                listener.Prefixes.Add(origin + "/");
                listener.Start();
                var served = listener.GetContextAsync().ContinueWith(task => {
                    var context = task.Result;
                    using (var reader = new StreamReader(context.Request.InputStream)) seen?.AddRange(new[] {
                        context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath, context.Request.Headers["Authorization"], reader.ReadToEnd() });
                    var bytes = Encoding.UTF8.GetBytes(body);
                    context.Response.StatusCode = status;
                    if (status == 302) context.Response.RedirectLocation = origin + "/api/elsewhere";
                    context.Response.ContentLength64 = bytes.Length;
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                });
                try { return await call(transport); }
                finally { listener.Stop(); }
            }
        }
        static Task<Dictionary<string, object>> Send(Transport transport) {
            return transport.Send("/api/agent/poll", Data.Object("machine", "pc"), "Bearer t", CancellationToken.None);
        }

        [Fact]
        public void OriginMustBeBareHttpsOrLoopbackHttp() {
            Assert.Equal("https://hub.example", new Transport("https://hub.example/").Origin);
            Assert.Equal("http://127.0.0.1:8080", new Transport("http://127.0.0.1:8080").Origin);
            foreach (var origin in new[] { "http://hub.example", "https://hub.example/api", "https://user:pass@hub.example", "https://hub.example/?a=1", "https://hub.example/#a" })
                SqlTasksTests.Refused("Sunucu adresi HTTPS olmali.", () => new Transport(origin));
        }

        [Fact]
        public async Task SendPostsJsonWithTheAuthorizationAndReturnsTheReply() {
            var seen = new List<string>();
            var reply = await Answer(200, "{\"ok\": true, \"job\": {\"id\": \"j1\"}}", Send, seen);
            Assert.Equal("j1", Data.Text(Data.Map(reply, "job"), "id"));
            Assert.Equal(new[] { "POST /api/agent/poll", "Bearer t", "{\"machine\":\"pc\"}" }, seen);
            Assert.Equal(new byte[] { 1, 2, 3 }, await Answer(200, "\u0001\u0002\u0003", transport => transport.Download("/api/tts/1", "", CancellationToken.None)));
            await Assert.ThrowsAsync<ArgumentException>(() => new Transport("https://hub.example").Send("/other", Data.Object(), "", CancellationToken.None));
        }

        [Fact]
        public async Task ErrorRepliesBecomeTransportErrorsWithTheHubMessageOrTheStatus() {
            foreach (var reply in new[] { new { status = 403, body = "{\"ok\": false, \"error\": \"Yetkisiz.\"}", message = "Yetkisiz." },
                                          new { status = 500, body = "<html>hata</html>", message = "Sunucu HTTP 500 yaniti verdi." },
                                          new { status = 503, body = "\"Bakimda.\"", message = "Sunucu HTTP 503 yaniti verdi." },
                                          new { status = 502, body = "", message = "Sunucu HTTP 502 yaniti verdi." },
                                          new { status = 302, body = "", message = "Sunucu HTTP 302 yaniti verdi." } }) {
                var error = await Assert.ThrowsAsync<TransportError>(() => Answer(reply.status, reply.body, Send));
                Assert.Equal(reply.status, error.Status);
                Assert.Equal(reply.message, error.Message);
            }
        }

        [Fact]
        public async Task ASuccessfulReplyWithoutOkIsRefused() {
            foreach (var reply in new[] { new { body = "{\"ok\": \"true\"}", message = "Sunucu yaniti gecersiz." },
                                          new { body = "{\"error\": \"Bakimda.\"}", message = "Bakimda." },
                                          new { body = "", message = "Sunucu yaniti gecersiz." } })
                Assert.Equal(reply.message, (await Assert.ThrowsAsync<InvalidOperationException>(() => Answer(200, reply.body, Send))).Message);
        }
    }
}
