/*
 * Mirrors the MonitorService .config file as plain get/set properties, with no logic or
 * validation.
 */
namespace tortador.distributor.installer.consinco.customactions.Model
{
    /// <summary>
    /// Arquivo .config do MonitorService
    /// </summary>
    public class LocalConfig
    {
        public int Version { get; set; }
        public string DistributorCode { get; set; }
        public string WorkFolder { get; set; }
        public string ServiceName { get; set; }
        /// <summary>
        /// The misspelled name matches the key the tests write and read in the .config JSON
        /// ("ConectionString"), so renaming it could break reading existing files.
        /// </summary>
        public string ConectionString { get; set; }
        public string ApiGateway { get; set; }
        public string FunctionKeyGateway { get; set; }
        public string ApiMonitor { get; set; }
        public string FunctionKeyMonitor { get; set; }
        public int TimeCheckMonitoringActions { get; set; }
        public int TimeCheckSpecificActions { get; set; }
        public int TimeCheckUpdates { get; set; }
    }
}
