using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Linq;
using Serilog.Core;
using Microsoft.Win32;
using Ixdalin.CertificateTool.NuGet.Utility;
using Serilog.Extensions.Logging;
using System.Diagnostics;
using Ixdalin.CertificateTool.Wpf.Services;
using Ixdalin.CertificateTool.Wpf.View;
using Ixdalin.CertificateTool.Wpf.ViewModel;
using Ixdalin.CertificateTool.Application.Certificates;
using Ixdalin.CertificateTool.Application.DllHelper;
using Ixdalin.CertificateTool.ConsoleApp;

namespace Ixdalin.CertificateTool.Wpf
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : System.Windows.Application
    {
        /// <summary>
        /// Gives this GUI-subsystem process a console, so console-mode output and the Serilog
        /// console sink have somewhere to appear.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern bool AllocConsole();
        /// <summary>
        /// Provider for the window's object graph, built in OnStartup. It is separate from the
        /// constructor's provider, which only serves the logger.
        /// </summary>
        private ServiceProvider ServiceProvider { get; set; }

        public IConfiguration Configuration { get; set; }

        /// <summary>
        /// Static because ConfigureLogging is static. It is overwritten each time ConfigureServices
        /// runs.
        /// </summary>
        public static string LogPathParameterValue { get; set; }
        private ILogger<App> _logger { get; set; }

        /// Default Constructor
        public App()
        {
            // Set up DI
            var servicesForLogger = new ServiceCollection();

            // Add common services.
            ConfigureServices(servicesForLogger);

            // Create the service provider for logger building.
            ServiceProvider serviceProviderForLogger =
                servicesForLogger.BuildServiceProvider();

            // Requesting logger
            _logger = serviceProviderForLogger.GetService<ILogger<App>>();
        }

        /// <summary>
        /// Configures the services.
        /// </summary>
        /// <param name="services">The services.</param>
        private static void ConfigureServices(ServiceCollection services)
        {
            // Build up configuration
            var configuration = LoadConfiguration();

            // Add Application configuration as a singleton
            services.AddSingleton(configuration);
            // add services
            services.AddTransient<CertificateHelper>();
            services.AddTransient<CertificateService>();
            services.AddTransient<ConfiguratorLoader>();
            services.AddTransient<CertificateManager>();
            services.AddTransient<CertificateManagerService>();

            // add viewmodels
            services.AddTransient<MainWindowViewModel>();
            services.AddTransient<CertificateGenerationOptionsViewModel>();

            // add views
            services.AddSingleton<MainWindow>();

            // Create the logger. The logger of an earlier call is closed first, so it releases the
            // log file.
            Log.CloseAndFlush();
            Log.Logger = ConfigureLogging().CreateLogger();
            // ConfigureServices runs from the constructor and again in OnStartup, so this handler
            // is attached once per call. It flushes whichever Log.Logger is current at exit, and
            // Environment.Exit in console mode also raises ProcessExit.
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Log.CloseAndFlush();
            // Register the ILogger.
            services.AddLogging(configure => configure.AddSerilog());
        }

        /// <summary>
        /// Loads the application configuration.
        /// </summary>
        /// <returns>Newly configrued IConfiguration object.</returns>
        public static IConfiguration LoadConfiguration()
        {
            // Load app config
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory());

            // No sources are added, so the built configuration holds no keys.
            return builder.Build();
        }

        /// <summary>
        /// Configures the Serilog file and console logging.
        /// </summary>
        /// <returns>The Serilog Logger Configuration.</returns>
        public static LoggerConfiguration ConfigureLogging()
        {
            // Read the log path from the registry
            LogPathParameterValue = (string)Registry.GetValue(BisAmsConstants.BisStandardLogPath.Item1, BisAmsConstants.BisStandardLogPath.Item2, null);
            // Registry.GetValue returns null when the key or value is missing, which falls back to
            // "<cwd>/logs/". The file sink then writes "<cwd>/logs/.log" with the day inserted,
            // giving "yyyyMMdd.log" files. A value such as "D:\Logs\Tool" (no trailing slash)
            // instead yields "D:\Logs\Tool<yyyyMMdd>.log", and only "D:\Logs" is created.
            if (String.IsNullOrEmpty(LogPathParameterValue)) LogPathParameterValue = Directory.GetCurrentDirectory() + "/logs/";

            // Assure the existence of the log path
            Directory.CreateDirectory(Path.GetDirectoryName(LogPathParameterValue));

            // Serilog Configuration
            var config = new LoggerConfiguration();
            // "Microsoft" sources log only from Warning up. The file rolls daily or at 100,000,000
            // bytes, and only 7 files are kept. With shared: false, only one process may write the
            // file.
            config.MinimumLevel.Debug().MinimumLevel.Override("Microsoft", Serilog.Events.LogEventLevel.Warning)
                .Enrich.FromLogContext()
                .WriteTo.File(LogPathParameterValue + ".log", Serilog.Events.LogEventLevel.Verbose, outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}", fileSizeLimitBytes: 100_000_000, rollOnFileSizeLimit: true, shared: false, rollingInterval: RollingInterval.Day, retainedFileCountLimit: 7);

            // Console output is visible only after AllocConsole. Otherwise these events go
            // nowhere.
            config.WriteTo.Console(Serilog.Events.LogEventLevel.Verbose, "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} {Level:u3} {Message:lj}{NewLine}{Exception}");

            // Returned unbuilt; the caller calls CreateLogger.
            return config;
        }

        /// <summary>
        /// The function executed at WPF application start.
        /// Checks for console, console-only and console-output-forced flags and handles those accordingly.
        /// </summary>
        /// <param name="sender">The event sender.</param>
        /// <param name="e">The event arguments.</param>
        private void OnStartup(object sender, StartupEventArgs e)
        {
            // Debug mode
            if (e.Args.Contains("--Debug"))
            {
                // --Debug takes precedence over every other argument: it opens a console and falls
                // through to the GUI. Any other non-empty argument list runs the console tool and
                // exits the process before the window code below.
                ConfigureConsole();
            }
            // Console-only mode
            else if (e.Args.Length != 0)
            {
                // Allow console to be allocated or forced to be allocated and keep the app open
                if (!e.Args.Contains("--noConsole")) ConfigureConsole();

                // Run console app
                int exitCode = ConsoleApp.ConsoleApp.Execute(e.Args);
                // Shut down WPF app with code
                Environment.Exit(exitCode);
            }

            // Load app config file
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory());

            // Also empty, and not shared with the services, which receive their own instance from
            // LoadConfiguration.
            Configuration = builder.Build();

            // Set up DI
            var services = new ServiceCollection();

            // Add common services.
            ConfigureServices(services);

            // Create the service provider.
            ServiceProvider = services.BuildServiceProvider();

            // Instantiate the main window.
            var mainWindow = ServiceProvider.GetService<MainWindow>();

            // Show the main window.
            mainWindow.Show();
        }

        private static void ConfigureConsole()
        {
            // Returns false when a console already exists; the result is ignored.
            AllocConsole();
        }
    }
}
