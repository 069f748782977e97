// A stand-in for the hub, which is a server that commands other machines and is not rebuilt here.
// It only lets the agent run on this machine: it hands out the jobs of a JSON array file, one per
// poll and then none, and prints each result that the agent posts as one line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Hub {
    static class Program {
        static int Main(string[] args) {
            if (args.Length != 3) { Console.Error.WriteLine("Kullanim: Hub.exe PORT TOKEN JOBS.json"); return 2; }
            var json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
            var jobs = new Queue<object>(json.Deserialize<object[]>(File.ReadAllText(args[2])));
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("Hub 127.0.0.1:" + args[0] + " dinliyor; " + jobs.Count + " gorev.");
            while (true) {
                var context = listener.GetContext();
                var request = context.Request;
                var status = 200;
                object reply = new Dictionary<string, object> { { "ok", true } };
                try {
                    string body;
                    using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                    var path = request.HttpMethod + " " + request.Url.AbsolutePath;
                    if (request.Headers["Authorization"] != "Bearer " + args[1]) { status = 401; reply = new { ok = false, error = "Yetkisiz istek." }; }
                    else if (path == "POST /api/agent/poll") { if (jobs.Count > 0) reply = new { ok = true, job = jobs.Dequeue() }; }
                    else if (path == "POST /api/agent/result") Console.WriteLine(json.Serialize(json.DeserializeObject(body)));
                    else { status = 404; reply = new { ok = false, error = "Bulunamadi: " + path }; }
                } catch (ArgumentException exc) { status = 400; reply = new { ok = false, error = exc.Message }; }
                var bytes = Encoding.UTF8.GetBytes(json.Serialize(reply));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }
    }
}
