using System.Runtime.CompilerServices;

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
        }
    }
}
