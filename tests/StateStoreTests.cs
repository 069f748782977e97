using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Taldario.Native.Tests {
    public class StateStoreTests {
        internal static string TempFolder() {
            return Path.Combine(Path.GetTempPath(), "agent-tests-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void SavesProtectedStateAndReplacesItWhole() {
            var store = new StateStore(TempFolder());
            Assert.Empty(store.Read("config.bin"));
            store.Save("config.bin", Data.Object("hub", "https://hub.example", "token", "gizli"));
            Assert.DoesNotContain("gizli", Encoding.UTF8.GetString(File.ReadAllBytes(Path.Combine(store.Root, "config.bin"))));
            store.Save("config.bin", Data.Object("hub", "https://other.example"));
            var read = store.Read("config.bin");
            Assert.Equal("https://other.example", read["hub"]);
            Assert.False(read.ContainsKey("token"));
            Assert.Equal(new[] { "config.bin" }, Array.ConvertAll(Directory.GetFiles(store.Root), Path.GetFileName));
        }

        [Fact]
        public void JobFileIsAFixedPathSafeNamePerId() {
            var store = new StateStore(TempFolder());
            Assert.Matches(new Regex(@"\Ajob-[0-9a-f]{64}\.bin\z"), store.JobFile("../../etc/passwd"));
            Assert.Equal(store.JobFile("a"), store.JobFile("a"));
            Assert.NotEqual(store.JobFile("a"), store.JobFile("A"));
        }
    }
}
