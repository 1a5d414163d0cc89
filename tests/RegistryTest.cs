using System;
using System.IO;
using Xunit;

// The tests share the registry and the tile's static state, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SydeRio.Tests
{
    /// <summary>
    /// Points Mono's HKEY_LOCAL_MACHINE at a folder of the tests' own before any test reads it.
    /// </summary>
    public abstract class RegistryTest
    {
        static RegistryTest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "syderio-tests-registry-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", folder);
        }
    }
}
