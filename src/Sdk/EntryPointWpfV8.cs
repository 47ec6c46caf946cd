using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Autofac;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Plugin.Sdk.Wpf.Interfaces;
using Plugin.Sdk.Wpf.Services;
using ReactiveUI;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;
using ILogger = Serilog.ILogger;
using Serilog.Core;
using Splat;
using TerminalService.Sdk;
using TerminalService.Sdk.Interfaces;

namespace Plugin.Sdk
{
    /// <summary>
    /// The class the host creates. Its constructor starts the plug-in: logger, UI dispatcher thread,
    /// container with the scanned services and the plug-in's registrations, precreated handlers and
    /// workers. Dispose stops it.
    /// </summary>
    public abstract class EntryPointWpfV8<TPlugin, TConstants> : Resto.Front.Api.IFrontPlugin
        where TPlugin : Plugin.Sdk.Interfaces.IFrontPlugin, new()
        where TConstants : class, IGeneralConstantsService
    {
        /// <summary>
        /// Registrations added after the plug-in's own, just before the container is built; they win
        /// over the scanned ones (a host or a test replaces a service here).
        /// </summary>
        public static Action<ContainerBuilder> AdditionalRegistrations { get; set; }

        private readonly TPlugin _plugin = new TPlugin();
        private readonly CompositeDisposable _subscriptions = new CompositeDisposable();
        private readonly List<Type> _precreationTypes = new List<Type>();
        private readonly Logger _logger;
        private readonly Thread _uiThread;
        private readonly Dispatcher _dispatcher;
        private DispatcherFrame _uiFrame;
        private readonly IContainer _container;
        private bool _disposed;

        protected EntryPointWpfV8()
        {
            var assembly = GetType().Assembly;
            _logger = GetLoggerConfiguration()
                .MinimumLevel.Debug()
                .WriteTo.File(Path.Combine(PluginContext.Integration.GetLogsFolderPath(), assembly.GetName().Name + "-.log"),
                    rollingInterval: RollingInterval.Day)
                .CreateLogger();

            Dispatcher dispatcher = null;
            using (var ready = new ManualResetEventSlim())
            {
                _uiThread = new Thread(() =>
                {
                    dispatcher = Dispatcher.CurrentDispatcher;
                    // An exception escaping UI work would otherwise end the thread and the host with it.
                    dispatcher.UnhandledException += (_, e) =>
                    {
                        _logger.Error(e.Exception, "Необработанная ошибка в UI-потоке плагина");
                        e.Handled = true;
                    };
                    // An own frame, not Dispatcher.Run(): Mono shares one static frame among all
                    // dispatchers, so a second plug-in start in the process would never run.
                    var frame = _uiFrame = new DispatcherFrame();
                    ready.Set();
                    Dispatcher.PushFrame(frame);
                }) { IsBackground = true, Name = "Plugin UI" };
                _uiThread.TrySetApartmentState(ApartmentState.STA);
                _uiThread.Start();
                ready.Wait();
            }

            _dispatcher = dispatcher;
            RxApp.MainThreadScheduler = new UiDispatcherScheduler(_dispatcher);

            var builder = PreBuild(new ContainerBuilder(), assembly);
            _plugin.Configuration(builder);
            AdditionalRegistrations?.Invoke(builder);
            _container = builder.Build();

            Locator.CurrentMutable.RegisterConstant<ILifetimeScope>(_container);
            Locator.CurrentMutable.RegisterConstant(_container.Resolve<ResourceService>());
            Locator.CurrentMutable.Register(() => new ActivationForViewFetcher(), typeof(IActivationForViewFetcher));
            RegisterViews(assembly);

            foreach (var type in _precreationTypes)
            {
                try
                {
                    _container.Resolve(type);
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "Не удалось создать {Type} при запуске", type.Name);
                }
            }

            _logger.Information("Плагин запущен, теги: {@Tags}", _plugin.GetTags(_container));
            _plugin.Run(_container, _subscriptions);
        }

        /// <summary>The logger configuration the start adds its sinks to.</summary>
        protected virtual LoggerConfiguration GetLoggerConfiguration() => new LoggerConfiguration();

        /// <summary>
        /// Registers the host's and the SDK's services and scans the plug-in assembly: classes named
        /// *Service by their interfaces, configuration services by their base type, precreated
        /// classes by themselves; all as single instances.
        /// </summary>
        public virtual ContainerBuilder PreBuild(ContainerBuilder builder, Assembly assembly)
        {
            var operations = PluginContext.Operations;
            builder.RegisterInstance(_logger).As<ILogger>().ExternallyOwned();
            builder.RegisterInstance(operations).As<IOperationService>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Notifications).As<INotificationService>().ExternallyOwned();
            builder.RegisterInstance(PluginContext.Integration).As<IPluginIntegrationService>().ExternallyOwned();
            builder.RegisterInstance(operations.GetDefaultCredentials()).As<ICredentials>().ExternallyOwned();
            builder.RegisterInstance(_dispatcher).ExternallyOwned();
            builder.RegisterInstance(new GeneralTerminalInfo
            {
                TerminalId = operations.GetHostTerminal()?.Id ?? Guid.Empty,
                TerminalsGroupId = operations.GetHostTerminalsGroup()?.Id ?? Guid.Empty,
                ConfigFolderPath = Path.Combine(PluginContext.Integration.GetPluginsRootPath(), assembly.GetName().Name)
            });
            builder.RegisterType<TConstants>().As<IGeneralConstantsService>().SingleInstance();
            builder.RegisterType<InProcessTerminalService>().As<ITerminalService>().SingleInstance();
            builder.RegisterType<ExternalDataService>().As<IExternalDataService>().SingleInstance();
            builder.RegisterType<DialogService>().As<IDialogService>().SingleInstance();
            builder.RegisterType<ResourceService>().AsSelf().SingleInstance();

            foreach (var type in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract
                         && !(t.Namespace ?? string.Empty).StartsWith("Plugin.Sdk")))
            {
                var configurationBase = ConfigurationBaseType(type);
                if (type.GetCustomAttribute<PrecreationAttribute>() != null)
                {
                    var registration = builder.RegisterType(type).AsSelf().SingleInstance();
                    if (typeof(IEventsHandler).IsAssignableFrom(type))
                    {
                        registration.As<IEventsHandler>();
                    }

                    _precreationTypes.Add(type);
                }
                else if (configurationBase != null)
                {
                    builder.RegisterType(type).AsSelf().As(configurationBase).SingleInstance();
                }
                else if (type.Name.EndsWith("Service") && !(type.Namespace ?? string.Empty).Contains(".OrderSnapshotLivestate"))
                {
                    builder.RegisterType(type).AsImplementedInterfaces().SingleInstance();
                }
            }

            return builder;
        }

        /// <summary>Stops the plug-in: Stop, the subscriptions, the container, the UI thread, the log.</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            try
            {
                _plugin.Stop(_container);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при остановке плагина");
            }

            _subscriptions.Dispose();
            _container.Dispose();
            Locator.CurrentMutable.UnregisterCurrent(typeof(ILifetimeScope));
            Locator.CurrentMutable.UnregisterCurrent(typeof(ResourceService));
            // On the UI thread: Mono's InvokeShutdown only sets a flag, so the frame is ended too.
            _dispatcher.BeginInvoke(DispatcherPriority.Send, new Action(() =>
            {
                _uiFrame.Continue = false;
                _dispatcher.InvokeShutdown();
            }));
            _uiThread.Join(TimeSpan.FromSeconds(5));
            _logger.Information("Плагин остановлен");
            _logger.Dispose();
        }

        /// <summary>
        /// Registers every view of the assembly in Splat for the view model it shows; views that
        /// cannot be loaded (no WPF) drop out.
        /// </summary>
        private static void RegisterViews(Assembly assembly)
        {
            foreach (var viewType in LoadableTypes(assembly).Where(t => t.IsClass && !t.IsAbstract))
            {
                var viewFor = viewType.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IViewFor<>));
                if (viewFor != null)
                {
                    Locator.CurrentMutable.Register(() => Activator.CreateInstance(viewType), viewFor);
                }
            }
        }

        private static Type ConfigurationBaseType(Type type)
        {
            for (var baseType = type.BaseType; baseType != null; baseType = baseType.BaseType)
            {
                if (baseType.IsGenericType && baseType.GetGenericTypeDefinition() == typeof(RemoteConfigurationService<>))
                {
                    return baseType;
                }
            }

            return null;
        }

        /// <summary>
        /// The assembly's types that load; where some do not (XAML controls without WPF), the rest.
        /// </summary>
        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(t => t != null);
            }
        }
    }
}
