using System.IO;
using Ixdalin.CertificateTool.NuGet.Configuration;
using Newtonsoft.Json;

namespace Ixdalin.CertificateTool.Application.DllHelper
{
    /// <summary>
    /// Reads configuration files.
    /// </summary>
    public class ConfiguratorLoader
    {
        /// <summary>
        /// Store names and locations may be written as their names, such as "Root" and "LocalMachine".
        /// </summary>
        public CertificateConfiguration LoadConfiguration(string path)
        {
            return JsonConvert.DeserializeObject<CertificateConfiguration>(File.ReadAllText(path));
        }
    }
}
