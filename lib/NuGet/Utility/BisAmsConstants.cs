namespace Ixdalin.CertificateTool.NuGet.Utility
{
    public static class BisAmsConstants
    {
        /// <summary>
        /// Registry key name and value name of the log path, as Registry.GetValue takes them.
        /// </summary>
        public static readonly (string, string) BisStandardLogPath = (@"HKEY_LOCAL_MACHINE\SOFTWARE\Ixdalin\CertificateTool", "LogPath");
    }
}
