using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace Taldario.Native {
    static class Program {
        const string Usage = "Kullanim: Agent.exe [--hub ORIGIN] [--token TOKEN] [--state DIR] [--service SERVER [--allow-writes] [--trust-certificate]]";

        /// <summary>
        /// Flags take no value; options that take a value need a following argument. Anything else,
        /// including a value option given last, prints usage and exits with 2.
        /// </summary>
        static int Main(string[] args) {
            string hub = null, token = null, state = null, service = null;
            bool allowWrites = false, trustCertificate = false;
            for (var i = 0; i < args.Length; i++) {
                // Peeking at the next argument lets a trailing value option fall through to usage
                // instead of reading past the array.
                var value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--allow-writes") allowWrites = true;
                else if (args[i] == "--trust-certificate") trustCertificate = true;
                else if (value != null && args[i] == "--hub") hub = args[++i];
                else if (value != null && args[i] == "--token") token = args[++i];
                else if (value != null && args[i] == "--state") state = args[++i];
                else if (value != null && args[i] == "--service") service = args[++i];
                else { Console.Error.WriteLine(Usage); return 2; }
            }
            try {
                // Both the protection scope and the default folder follow --service: per user
                // without it, machine wide with it.
                var scope = service == null ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
                var store = new StateStore(state ?? Path.Combine(Environment.GetFolderPath(service == null ?
                    Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData), "Taldario", "Native"), scope);
                var config = store.Read("config.bin");
                // Command-line values override the stored config and are saved below, so later
                // runs can omit them.
                if (hub != null) config["hub"] = hub;
                if (token != null) config["token"] = token;
                // The hub must be known after merging; with none, this is a usage error (2), not a
                // failure (1).
                if (Data.Text(config, "hub") == "") { Console.Error.WriteLine(Usage); return 2; }
                var policy = service == null ? null : new LocalServicePolicy(service, allowWrites, trustCertificate);
                // The policy rewrites the config before it is saved, so the pinned server is what
                // gets persisted.
                if (policy != null) policy.Apply(config);
                store.Save("config.bin", config);
                using (var transport = new Transport(Data.Text(config, "hub")))
                using (var stop = new CancellationTokenSource()) {
                    // Setting e.Cancel keeps the process alive so the loop can stop on the token
                    // and the using blocks dispose.
                    Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stop.Cancel(); };
                    Console.WriteLine("Ajan " + transport.Origin + " adresini dinliyor.");
                    Run(transport, store, config, policy, stop.Token).Wait();
                }
                return 0;
            } catch (Exception exc) {
                Console.Error.WriteLine(exc.Message);
                // Any runtime failure exits with 1; 2 stays reserved for bad arguments.
                return 1;
            }
        }

        internal static async Task Run(ITransport transport, StateStore store, Dictionary<string, object> config, LocalServicePolicy policy, CancellationToken token) {
            // The token is read once, so config changes made while the agent runs do not change
            // the header until a restart.
            var authorization = "Bearer " + Data.Text(config, "token");
            while (!token.IsCancellationRequested) {
                try {
                    var poll = Data.Object("machine", Environment.MachineName);
                    if (policy != null) {
                        poll["release"] = LocalServicePolicy.Release;
                        poll["capabilities"] = policy.Capabilities;
                    }
                    // An empty "job" map means there is no work, and the loop waits 5 s before
                    // polling again.
                    var job = Data.Map(await transport.Send("/api/agent/poll", poll, authorization, token).ConfigureAwait(false), "job");
                    if (job.Count == 0) { await Task.Delay(5000, token).ConfigureAwait(false); continue; }
                    var id = Data.Text(job, "id");
                    var type = Data.Text(job, "type");
                    // A job already run is never run again: its saved outcome is posted again.
                    var outcome = store.Read(store.JobFile(id));
                    if (outcome.Count == 0) {
                        try {
                            var payload = Data.Map(job, "payload");
                            // The policy check runs inside the try, so a refused job becomes a
                            // saved ok=false outcome like any other failure.
                            if (policy != null) policy.Check(type, payload);
                            var result = type == "system.inventory" ? Data.Object("machine", Environment.MachineName, "sources", SqlTasks.EtaSources()) :
                                await SqlTasks.Execute(config, type, payload, job.ContainsKey("scope") ? Data.Map(job, "scope") : null, token).ConfigureAwait(false);
                            // The config is passed to the task as a mutable dictionary, so it is
                            // saved again after each job.
                            store.Save("config.bin", config);
                            outcome = Data.Object("id", id, "ok", true, "result", result);
                        } catch (Exception exc) when (!token.IsCancellationRequested) {
                            outcome = Data.Object("id", id, "ok", false, "error", exc.Message);
                        }
                        // The outcome is saved before posting; if the post fails, the next poll
                        // for the same id resends it without running the job.
                        store.Save(store.JobFile(id), outcome);
                    }
                    await transport.Send("/api/agent/result", outcome, authorization, token).ConfigureAwait(false);
                    Console.WriteLine(id + " " + type + " " + (Data.Flag(outcome, "ok") ? "ok" : Data.Text(outcome, "error")));
                } catch (Exception exc) {
                    if (token.IsCancellationRequested) break;
                    Console.Error.WriteLine(exc.Message);
                    // Cancellation during the back-off is swallowed; the loop condition then ends
                    // the loop.
                    try { await Task.Delay(5000, token).ConfigureAwait(false); } catch (OperationCanceledException) {}
                }
            }
        }
    }
}
