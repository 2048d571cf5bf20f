using System.Runtime.CompilerServices;
using Xunit;
using Xunit.Abstractions;

[assembly: TestCollectionOrderer("Peldera.Tests.TrialEndLast", "Peldera.Tests")]

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace Peldera.Tests
{
    static class TestHome
    {
        /// <summary>Each test run keeps its settings and logs in a fresh folder, never in the user's own.</summary>
        [ModuleInitializer]
        internal static void Init()
        {
            var home = Path.Combine(Path.GetTempPath(), "peldera-tests-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(home, "config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(home, "data"));
            // HidSharp sees the stand-in keyboard (stubs/hid) as the README's start does; what is sent to it goes to this run's folder.
            Environment.SetEnvironmentVariable("PELDERA_HID_DEVICES", Path.Combine(AppContext.BaseDirectory, "devices.txt"));
            Environment.SetEnvironmentVariable("PELDERA_HID_LOG", Path.Combine(home, "hid.log"));
        }
    }

    /// <summary>The day's trial, once used up, stays used up for the run: the collections that use it up run last, the
    /// tampered trial (which needs time left) before the trial end.</summary>
    public sealed class TrialEndLast : ITestCollectionOrderer
    {
        public IEnumerable<ITestCollection> OrderTestCollections(IEnumerable<ITestCollection> collections) =>
            collections.OrderBy(c => c.DisplayName == TrialEndTests.Name ? 2 : c.DisplayName == TrialTamperTests.Name ? 1 : 0);
    }
}
