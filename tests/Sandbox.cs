using System;
using System.IO;
using System.Threading;
using Xunit;

// The registry, the board and the event log are process state, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Points Mono's registry, read once per process, at a folder of its own, and gives each test
    /// folders of its own.
    /// </summary>
    static class Sandbox
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "hwmon-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Registry = Path.Combine(Root, "registry");
        public static readonly string Repo;

        static Sandbox()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            }

            Repo = dir;
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Registry);
        }

        public static string NewFolder()
        {
            string dir = Path.Combine(Root, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static void Copy(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = to + file.Substring(from.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
            {
                Thread.Sleep(100);
            }
        }
    }
}
