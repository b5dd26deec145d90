/*
 * Runs the example host twice as a separate Mono process with a private registry folder and reads
 * its console output. The first run must report that the server is alive and print a hardware id
 * of the expected form; the second run, sharing that folder, must print the same id.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace AtlasLicense.Tests
{
    /// <summary>Start, stop and the hardware id through the start: the example host runs ATLicenseServer.Instance in its own process.</summary>
    public class StartStopTests
    {
        [Fact]
        public void Host_starts_without_licence_folder_answers_and_ends_by_itself_with_a_stable_hardware_id()
        {
            // A fresh folder per test, handed to both runs as the Mono registry, so the id is
            // compared across runs and not with earlier tests.
            var registry = Path.Combine(Path.GetTempPath(), "atlas-license-registry-" + Guid.NewGuid().ToString("N"));
            try
            {
                var first = RunHost(registry);
                var second = RunHost(registry);

                Assert.Contains("IsAlive: True", first);
                var id = Regex.Match(first, "Hardware id: (.*)").Groups[1].Value.Trim();
                // Groups of five characters from the given set joined by dashes, the last group
                // one to five long.
                Assert.Matches("^([QAZ2WSX3EDC4RFV5TGB6YHN7UJM8K9LP]{5}-)+[QAZ2WSX3EDC4RFV5TGB6YHN7UJM8K9LP]{1,5}$", id);
                Assert.Contains("Hardware id: " + id, second);
            }
            finally
            {
                Directory.Delete(registry, true);
            }
        }

        private static string RunHost(string registry)
        {
            var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseServerHost.exe");
            var start = new ProcessStartInfo("mono", $"\"{exe}\"") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (var process = Process.Start(start))
            {
                // Standard error is drained asynchronously with an empty handler so a full error
                // pipe cannot stall the host.
                process.ErrorDataReceived += (s, e) => { };
                process.BeginErrorReadLine();
                // Standard output is read before waiting, so the host cannot block on a full
                // output pipe while the test waits for it to exit.
                var output = process.StandardOutput.ReadToEndAsync();
                Assert.True(process.WaitForExit(60000), "the host did not end after Close()");
                Assert.Equal(0, process.ExitCode);
                return output.Result;
            }
        }
    }
}
