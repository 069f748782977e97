using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace Taldario.Native.Tests {
    public class ProgramTests {
        [Fact]
        public async Task TheLoopRunsAJobPostsItAndPostsTheSavedOutcomeForTheSameIdAgain() {
            var folder = StateStoreTests.TempFolder();
            Directory.CreateDirectory(folder);
            // The second job reuses the id with a query that would fail if it ran.
            var jobs = Path.Combine(folder, "jobs.json");
            File.WriteAllText(jobs, "[{\"id\": \"inv-1\", \"type\": \"system.inventory\", \"payload\": {}}," +
                "{\"id\": \"inv-1\", \"type\": \"eta.sql.query\", \"payload\": {\"sql\": \"DROP TABLE x\"}}]");
            var port = TransportTests.FreePort();
            var hubPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Hub.exe");
            // Under Mono the hub executable is started through the mono host.
            var mono = Type.GetType("Mono.Runtime") != null;
            // The hub arguments are the port, the bearer token and the job list file.
            var start = new ProcessStartInfo(mono ? "mono" : hubPath, (mono ? "\"" + hubPath + "\" " : "") + port + " secret \"" + jobs + "\"") {
                UseShellExecute = false, RedirectStandardOutput = true };
            using (var hub = Process.Start(start))
            using (var stop = new CancellationTokenSource(TimeSpan.FromSeconds(60)))
            using (stop.Token.Register(() => { if (!hub.HasExited) hub.Kill(); })) {
                try {
                    // Wait for the hub's ready line before the loop sends its first poll.
                    Assert.StartsWith("Hub ", hub.StandardOutput.ReadLine());
                    var store = new StateStore(Path.Combine(folder, "state"));
                    var config = Data.Object("hub", "http://127.0.0.1:" + port, "token", "secret");
                    var posted = new List<Dictionary<string, object>>();
                    Task loop;
                    using (var transport = new Transport(Data.Text(config, "hub"))) {
                        loop = Program.Run(transport, store, config, null, stop.Token);
                        while (posted.Count < 2) posted.Add(Data.Decode(await hub.StandardOutput.ReadLineAsync()));
                        stop.Cancel();
                        await loop;
                    }
                    foreach (var outcome in posted) {
                        Assert.Equal("inv-1", outcome["id"]);
                        Assert.True(Data.Flag(outcome, "ok"), Data.Text(outcome, "error"));
                        // Both posts carry the inventory result, so the second job's query never
                        // ran.
                        Assert.Equal(Environment.MachineName, Data.Map(outcome, "result")["machine"]);
                    }
                    // The saved outcome is byte-for-byte the first post, which is what the repeat
                    // resends.
                    Assert.Equal(Data.Encode(posted[0]), Data.Encode(store.Read(store.JobFile("inv-1"))));
                    Assert.Equal("secret", store.Read("config.bin")["token"]);
                } finally { stop.Cancel(); }
            }
        }
    }
}
