/*
 * Builds a fresh plug-in on an in-memory host for each test and tears it down afterwards. The
 * constructor points the livestate variable at a local server unless it is already set. It then
 * creates temporary plugins and logs folders under a root unique to this instance and lets the
 * caller prepare the host. Next it sets a static hook that registers Views as IViewService,
 * constructs EntryPoint, and reads the container back from the Splat locator. Dispose undoes these
 * steps: the plug-in, the host, the static hook, the environment variable and the folder tree. The
 * hook and the variable are process-wide, which is why parallel test runs are turned off for the
 * assembly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Autofac;
using Plugin.App.Interfaces;
using Plugin.App.Models.Configs;
using Plugin.Sdk;
using Plugin.Sdk.Services;
using Resto.Front.Api.InMemory;
using Servers;
using Splat;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// The in-memory host and the plug-in started on it the way the host starts it (behind the
    /// licence check), with only the dialogs replaced by <see cref="FakeViewService"/>.
    /// </summary>
    public sealed class PluginHarness : IDisposable
    {
        /// <summary>
        /// A process-wide setting: the constructor fills it only when it is absent, and Dispose
        /// clears it only if this instance filled it.
        /// </summary>
        private const string LivestateVariable = "ORDERS_LIVESTATE_SERVER";

        /// <summary>
        /// A GUID in N format (32 hex digits, no hyphens) keeps each instance's folders apart;
        /// Dispose deletes the whole tree.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "plugin-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>Livestate stand-in for tests that do not set the address themselves.</summary>
        private readonly LivestateServer _livestate;

        public PluginHarness(Action<InMemoryHost> beforeStart = null)
        {
            // An address that is already present wins; then no server is started and _livestate
            // stays null, which Dispose checks before clearing the variable.
            if (Environment.GetEnvironmentVariable(LivestateVariable) == null)
            {
                _livestate = new LivestateServer();
                _livestate.Start();
                Environment.SetEnvironmentVariable(LivestateVariable, _livestate.BaseAddress);
            }

            PluginsRoot = Directory.CreateDirectory(Path.Combine(_root, "plugins")).FullName;
            LogsFolder = Directory.CreateDirectory(Path.Combine(_root, "logs")).FullName;
            Host = new InMemoryHost(PluginsRoot, LogsFolder);
            // Runs after the host exists but before the plug-in starts, so anything the plug-in
            // reads at start-up can be prepared here.
            beforeStart?.Invoke(Host);
            // This static hook must be set before new EntryPoint() builds the container, or the
            // fake dialog service is not registered; Dispose resets it to null so later harnesses
            // start without it.
            EntryPointWpfV8<FrontPlugin, GeneralConstantsService>.AdditionalRegistrations =
                builder => builder.RegisterInstance(Views).As<IViewService>();
            Plugin = new EntryPoint();
            // Taken from Splat's global Locator, so this is whatever scope the plug-in registered
            // there during construction.
            Container = Locator.Current.GetService<ILifetimeScope>();
            // Set only after the container exists, since the dispatcher is resolved from it.
            Views.UiDispatcher = Resolve<Dispatcher>();
        }

        public InMemoryHost Host { get; }

        public FakeViewService Views { get; } = new FakeViewService();

        public EntryPoint Plugin { get; }

        public ILifetimeScope Container { get; }

        public string PluginsRoot { get; }

        public string LogsFolder { get; }

        public T Resolve<T>() => Container.Resolve<T>();

        /// <summary>Changes the saved configuration as the administrator's dialog would.</summary>
        public OrderPickupConfig Configure(Action<OrderPickupConfig> change)
        {
            // Loads the whole config object, lets the caller mutate it, and saves it; the returned
            // instance is the one that was saved.
            var service = Resolve<RemoteConfigurationService<OrderPickupConfig>>();
            var config = service.Get();
            change(config);
            service.Save(config);
            return config;
        }

        /// <summary>The plug-in's log so far.</summary>
        public string ReadLog() => string.Concat(Directory.GetFiles(LogsFolder, "*.log").Select(path =>
        {
            // FileShare.ReadWrite allows reading a log the logger still holds open; files are
            // joined in the order GetFiles returns them.
            using (var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                return reader.ReadToEnd();
        }));

        /// <summary>Waits until the condition holds; fails the test after the timeout.</summary>
        public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000, string what = "condition")
        {
            var watch = Stopwatch.StartNew();
            // The condition is tested before the timeout, so one that already holds passes at
            // once; otherwise it is polled every 20 ms until the default of 20000 ms runs out.
            while (!condition())
            {
                Assert.True(watch.ElapsedMilliseconds < timeoutMs, "Timed out waiting for " + what);
                Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // The plug-in is disposed before the host it was started on.
            Plugin.Dispose();
            Host.Dispose();
            EntryPointWpfV8<FrontPlugin, GeneralConstantsService>.AdditionalRegistrations = null;
            if (_livestate != null)
            {
                _livestate.Dispose();
                Environment.SetEnvironmentVariable(LivestateVariable, null);
            }

            try
            {
                // Recursive delete; an IOException, such as one from a file still held open, is
                // swallowed so cleanup does not fail the test, and the folder is left in the temp
                // directory.
                Directory.Delete(_root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
