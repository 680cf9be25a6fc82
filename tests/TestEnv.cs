using System;
using System.IO;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CrazySound.Tests
{
    // Points settings, aliases, recordings and the audio stand-in at a temporary folder before
    // any of the program's types reads them. Every test class calls TestEnv.Init() first.
    static class TestEnv
    {
        public static readonly string Dir = Path.Combine(Path.GetTempPath(), "crazysound-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly string Endpoints = Path.Combine(Dir, "endpoints.txt");
        public static readonly string Sink = Path.Combine(Dir, "sink");

        static TestEnv()
        {
            Directory.CreateDirectory(Sink);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "endpoints.txt"), Endpoints);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Dir, "config"));
            Environment.SetEnvironmentVariable("XDG_MUSIC_DIR", Path.Combine(Dir, "music"));
            Environment.SetEnvironmentVariable("CRAZYSOUND_ENDPOINTS", Endpoints);
            Environment.SetEnvironmentVariable("CRAZYSOUND_SINK", Sink);
        }

        public static void Init() { }
    }
}
