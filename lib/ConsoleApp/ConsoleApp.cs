using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixdalin.CertificateTool.Application.Certificates;
using Ixdalin.CertificateTool.Application.DllHelper;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Ixdalin.CertificateTool.ConsoleApp
{
    /// <summary>
    /// Console mode: applies configuration files without the window.
    /// </summary>
    public static class ConsoleApp
    {
        /// <summary>
        /// Applies the configuration files named in the arguments, or every *.json in the working
        /// folder's config folder when none is named. Arguments that begin with "--" are switches
        /// and are skipped.
        /// </summary>
        /// <returns>0 when every file applied, else 1.</returns>
        public static int Execute(string[] args)
        {
            List<string> files = args.Where(arg => !arg.StartsWith("--")).ToList();
            try
            {
                if (files.Count == 0) files = Directory.EnumerateFiles(Directory.GetCurrentDirectory() + "/config", "*.json").ToList();
            }
            catch (Exception exc)
            {
                Console.WriteLine(exc.Message);
                return 1;
            }

            // The logger writes through Serilog's global logger.
            var certificateManager = new CertificateManager(new ConfiguratorLoader(), new CertificateService(), new CertificateHelper(),
                new SerilogLoggerFactory().CreateLogger<CertificateManager>());
            int exitCode = 0;
            foreach (string file in files)
            {
                try
                {
                    certificateManager.LoadConfiguration(file);
                    // A new override applies the file's own values.
                    certificateManager.ApplyConfiguration(new CertificateConfigurationOverride());
                    Console.WriteLine("Applied configuration-file: " + file);
                }
                catch (Exception exc)
                {
                    Console.WriteLine("Could not apply configuration-file " + file + ": " + exc.Message);
                    exitCode = 1;
                }
            }
            return exitCode;
        }
    }
}
