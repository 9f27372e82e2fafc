/*
 * Keeps the installer's Portuguese error texts as constants. The ones containing {0} are format
 * strings that take one argument, such as the distributor key, the database user, the instance or
 * the service name.
 */
namespace tortador.distributor.installer.consinco.customactions
{
    /// <summary>
    /// Mensagens do instalador
    /// </summary>
    internal static class Resources
    {
        public const string ERROR_DISTRIBUTOR_KEY_NULL = "A chave do distribuidor não foi informada.";
        public const string ERROR_INVALID_DISTRIBUTOR_KEY = "A chave do distribuidor {0} é inválida.";
        public const string ERRO_SALVE_MONITOR_CONFIG = "Não foi possível salvar a configuração do monitor do distribuidor {0}.";
        public const string ERRO_SALVE_SERVICE_CONFIG = "Não foi possível salvar a configuração do serviço do distribuidor {0}.";
        public const string ERROR_CONECTION_STRING_CREDENTIAL = "Usuário ou senha inválidos para o usuário {0} do banco de dados.";
        public const string ERROR_CONECTION_STRING_INSTANCE = "A instância {0} do banco de dados não foi encontrada.";
        public const string ERROR_CONECTION_STRING = "Não foi possível conectar ao banco de dados. Erro: {0}";
        /// <summary>
        /// This text has no {0} and ends with a colon, so any list of missing privileges has to be
        /// concatenated after it rather than formatted in.
        /// </summary>
        public const string ERROR_DATABASE_PRIVILEGES = "O usuário do banco de dados não tem as permissões necessárias:";
        public const string ERROR_EXECUTE_SCRIPTS_IN_DATABASE = "Erro ao executar os scripts no banco de dados.";
        public const string ERROR_CREATE_WINDOWS_SERVICE = "Não foi possível criar o serviço {0}.";
    }
}
