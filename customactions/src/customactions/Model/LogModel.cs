/*
 * Builds the request bodies for the monitor's log route and installation-status route. Each
 * LogModel carries one status code and a list that the constructor fills with exactly one item.
 */
using System.Collections.Generic;

namespace tortador.distributor.installer.consinco.customactions.Model
{
    /// <summary>
    /// Corpo da rota de log do monitor (monitor/distributor/{chave}/log)
    /// </summary>
    public class LogModel
    {
        public LogModel(int statusCode, string code, string message)
        {
            _statusCode = statusCode;
            // The code goes into _chaveIntegracao and the message into _jsonIntegracao. For
            // example, new LogModel(500, "ERR", "falha") gives _statusCode 500 and a single item
            // holding "ERR" and "falha".
            _lstItnesIntegracao = new List<ItemIntegracao> { new ItemIntegracao { _chaveIntegracao = code, _jsonIntegracao = message } };
        }

        public int _statusCode { get; set; }
        public List<ItemIntegracao> _lstItnesIntegracao { get; set; }

        public class ItemIntegracao
        {
            public string _chaveIntegracao { get; set; }
            public string _jsonIntegracao { get; set; }
        }
    }

    /// <summary>
    /// Corpo do PATCH monitor/distributor/{chave}/installationStatus
    /// </summary>
    public class InstallationStatus
    {
        public InstallationStatus(int version)
        {
            Version = version;
        }

        public int Version { get; set; }
    }
}
