// Test helper: a fresh, temporary WINBIO_STUB_DIR for the WinBioNET and SetupAPI stand-ins (what its
// files mean: README.md), and the state that outlives a test reset. Use one per test:
//
//   using (var unit = new StubUnit())              // empty temp folder, WINBIO_STUB_DIR set to it, the
//   {                                              // service running, a new Fingerprint instance
//       unit.Write("touches.txt", "alice", "bad"); // a text file, one item a line
//       unit.Write("control-1.bin", new byte[] { 1, 2 });
//       var fingerprint = unit.Open();             // Fingerprint.Instance.VerifyEnvironment(): session open
//       ... unit.Path("control-1.sent") ...        // full path of a file in the folder
//   }                                              // session closed, folder deleted, variable restored
//
// StubUnit.ResetSingleton<T>() makes Singleton<T>.Instance a new T on its next use (for other singletons).
// Fingerprint is a singleton and the variable is process-wide, so the tests run one at a time.
using System;
using System.IO;
using System.Reflection;
using Torlanex.Warpper;
using WinBioNET;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torlanex.Tests
{
    public sealed class StubUnit : IDisposable
    {
        private readonly string previous = Environment.GetEnvironmentVariable("WINBIO_STUB_DIR");

        public StubUnit()
        {
            Dir = Directory.CreateDirectory(System.IO.Path.Combine(System.IO.Path.GetTempPath(), "stub-unit-" + Guid.NewGuid().ToString("N"))).FullName;
            Environment.SetEnvironmentVariable("WINBIO_STUB_DIR", Dir);
            PrivatePoolConfiguration.StartService("WbioSrvc");
            Fingerprint.Instance.Close();
            Fingerprint.IsFRRAFRTest = false;
            Fingerprint.SetDebugLogFile(null);
            ResetSingleton<Fingerprint>();
        }

        /// <summary>
        /// The stand-ins' folder.
        /// </summary>
        public string Dir { get; }

        public string Path(string name)
        {
            return System.IO.Path.Combine(Dir, name);
        }

        public StubUnit Write(string name, params string[] lines)
        {
            File.WriteAllLines(Path(name), lines);
            return this;
        }

        public StubUnit Write(string name, byte[] bytes)
        {
            File.WriteAllBytes(Path(name), bytes);
            return this;
        }

        /// <summary>
        /// Opens the session on the default unit as the program does, and returns the Fingerprint.
        /// </summary>
        public Fingerprint Open()
        {
            return Fingerprint.Instance.VerifyEnvironment();
        }

        public static void ResetSingleton<T>()
            where T : class
        {
            typeof(Singleton<T>).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, new Lazy<T>(() => (T)Activator.CreateInstance(typeof(T), true)));
        }

        public void Dispose()
        {
            Fingerprint.Instance.Close();
            Environment.SetEnvironmentVariable("WINBIO_STUB_DIR", previous);
            Directory.Delete(Dir, true);
        }
    }
}
