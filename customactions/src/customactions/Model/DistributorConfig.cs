namespace tortador.distributor.installer.consinco.customactions.Model
{
    /// <summary>
    /// Chaves e endereco do gateway do distribuidor, devolvidos pelo portal (monitor/distributor/{chave})
    /// </summary>
    public class DistributorConfig
    {
        /// <summary>
        /// Both function keys and the gateway address come in one response for the distributor key.
        /// </summary>
        public string monitorFunctionKey { get; set; }
        public string gatewayFunctionKey { get; set; }
        public string gatewayURL { get; set; }
    }

    /// <summary>
    /// Configuracao do servidor do distribuidor (monitor/distributor/{chave}/configuration)
    /// </summary>
    public class DistributorServerConfig
    {
        /// <summary>
        /// False when the response does not set it.
        /// </summary>
        public bool PowershellDefault32bits { get; set; }
    }
}
