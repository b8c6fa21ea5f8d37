/*
 * Runs Mono's installutil on HWMonitorService.exe against a private copy of a prepared registry
 * folder. It then reads the service key's values.xml and checks that Start is "2", and that
 * DelayedAutostart is "1" on OS major version 6 and later and absent before it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Mono's installutil, which raises the installer's events, on the service key that the
        /// service control manager would have created (stubs/registry).
        /// </summary>
        [Fact]
        public void InstallSetsAutomaticDelayedStart()
        {
            // A fresh folder for each run keeps installutil's writes out of Sandbox.Registry,
            // which the other tests share.
            string registry = Sandbox.NewFolder();
            Sandbox.Copy(Path.Combine(Sandbox.Repo, "stubs", "registry"), registry);
            var start = new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe HWMonitorService.exe");
            start.UseShellExecute = false;
            start.WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory;
            // Applies to the child process only, overriding the path that Sandbox set for this
            // process.
            start.EnvironmentVariables["MONO_REGISTRY_PATH"] = registry;
            using (Process installutil = Process.Start(start))
            {
                installutil.WaitForExit();
                Assert.Equal(0, installutil.ExitCode);
            }

            var values = XDocument.Load(Path.Combine(registry, "LocalMachine", "system", "currentcontrolset", "services", "hwmonitorservice", "values.xml"))
                .Root.Elements("value").ToDictionary(value => value.Attribute("name").Value, value => value.Value);
            Assert.Equal("2", values["Start"]);
            if (Environment.OSVersion.Version.Major >= 6)
            {
                Assert.Equal("1", values["DelayedAutostart"]);
            }
            else
            {
                Assert.False(values.ContainsKey("DelayedAutostart"));
            }
        }
    }
}
