/*
 * Holds the shared constants: folder and executable names for the two distributor services and the
 * monitor, the installer API base address and token, relative endpoint templates, Oracle-style
 * connection string templates, a PowerShell argument template, crypto file names, and log codes
 * with Portuguese user messages. Many values are composite format strings whose numbered
 * placeholders are filled by string.Format.
 */
namespace tortador.distributor.monitor.business.cache
{
  public class SettingsConstants
  {
    /// <summary>
    /// This is the distributor service name, which is distinct from MONITOR_SERVICE_NAME.
    /// </summary>
    public const string DISTRIBUTOR_SERVICE_NAME = "Torderex - Integradora Consinco";

    /// <summary>
    /// Folder constants end with a backslash, so a file name can be concatenated directly after
    /// them.
    /// </summary>
    public const string DISTRIBUTOR_WINTHOR_SERVICE_PATH = @"IntegradoraWinthor\";
    public const string DISTRIBUTOR_WINTHOR_SERVICE_FILE = "IntegradoraTorderexWinthor.Service.exe";
    public const string FILE_SERVICE_WINTHOR_CONFIG = "IntegradoraTorderexWinthor.Service.exe.config";

    public const string DISTRIBUTOR_CONSINCO_SERVICE_PATH = @"IntegradoraConsinco\";
    public const string DISTRIBUTOR_CONSINCO_SERVICE_FILE = "selrolin.exe";
    public const string FILE_SERVICE_CONSINCO_CONFIG = "appsettings.json";

    public const string MONITOR_SETTINGS_PATH = @"MonitorSettings\";
    public const string MONITOR_SERVICE_NAME = "Torderex - Monitor Consinco";
    public const string MONITOR_SERVICE_PATH = @"MonitorService\";
    public const string MONITOR_SERVICE_FILE = "tortador.distributor.monitor.service.exe";

    public const string FOLTER_UPDATE = @"updates\";
    public const string FOLTER_UPLOAD = @"upload\";
    /// <summary>
    /// This holds only an extension, not a full file name.
    /// </summary>
    public const string FILE_MONITOR_CONFIG = @".config";

    //Gaterway
    public const string URL_INSTALLER_API = @"https://gatewaymonitor.example/api/";
    public const string TOKEN_INSTALLER_API = "YOUR_INSTALLER_API_TOKEN";

    /// <summary>
    /// This is the PowerShell script's file name.
    /// </summary>
    public const string FILE_UPDATE = "update.ps1";

    /// <summary>
    /// Placeholders run {0} host, {1} port, {2} SID, {3} user, {4} password. For example,
    /// string.Format with "dbhost", 1521, "ORCL", "app", "pw" yields (HOST = dbhost)(PORT = 1521)
    /// and (SID = ORCL), with User ID=app.
    /// </summary>
    public const string STRING_CONEXAO_SID = "Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA = (SID = {2}))); User ID={3}; Password={4}";
    /// <summary>
    /// This uses the same placeholders as the SID variant, but {2} becomes SERVICE_NAME inside
    /// CONNECT_DATA.
    /// </summary>
    public const string STRING_CONEXAO_SERVICE_NAME = "Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = {0})(PORT = {1})))(CONNECT_DATA = (SERVICE_NAME = {2}))); User ID={3}; Password={4}";

    /// <summary>
    /// There are seven placeholders, {0} through {6}, and each value lands inside single quotes, so
    /// PowerShell reads it as a literal string with no variable expansion.
    /// </summary>
    public const string PS_PARAMETERS = "-ServiceName '{0}' -ConectionString '{1}' -FunctionKeyGateway '{2}' -ApiGateway '{3}' -FunctionKeyMonitor '{4}' -ApiMonitor '{5}' -DistributorKey '{6}'";

    /// <summary>
    /// These are the file names CryptographyBusiness reads and writes inside the folder it is
    /// given.
    /// </summary>
    public const string CRYPTOGRAPHY_KEYFILE = "cripto.key";
    public const string CRYPTOGRAPHY_IVFILE = "cripto.iv";

    public const int SERVICES_TIME_EXECUTE = 10; // Segundos

    //Endpoints
    public const string API_GET_CONFIGURATION = "monitor/distributor/{0}/configuration";
    /// <summary>
    /// Endpoint templates have no leading slash and are relative to URL_INSTALLER_API, which ends
    /// in a slash; {0} fills the segment after distributor/.
    /// </summary>
    public const string API_GET_DISTRIBUTOR = "monitor/distributor/{0}";
    public const string API_GET_ACTIONS = "monitor/distributor/{0}/monitorActions";
    public const string API_GET_UPDATE = "monitor/distributor/{0}/installerUpdate";
    public const string API_GET_RETRYUPDATE = "monitor/distributor/{0}/retryUpdate";
    public const string API_POST_LOG = "monitor/distributor/{0}/log";
    public const string API_PATCH_VERSION = "monitor/distributor/{0}/installationStatus";

    //Erro
    public const string ERROR_UNEXPECTED_ERROR = "UNEXPECTED_ERROR";
    /// <summary>
    /// nameof makes each value equal to its own identifier, so ERROR_UPDATE_ERROR is
    /// "ERROR_UPDATE_ERROR"; ERROR_UNEXPECTED_ERROR instead uses a literal that differs from its
    /// name.
    /// </summary>
    public const string ERROR_UPDATE_ERROR = nameof(ERROR_UPDATE_ERROR);
    public const string ERROR_INSTALL_ERROR = nameof(ERROR_INSTALL_ERROR);
    public const string ERROR_CHEKING_UPDATE = nameof(ERROR_CHEKING_UPDATE);
    public const string ERROR_EXECUTION_ACTION = nameof(ERROR_EXECUTION_ACTION);
    public const string ERROR_FILE_NOT_FOUND = nameof(ERROR_FILE_NOT_FOUND);
    public const string ERROR_CHANGE_FILE = nameof(ERROR_CHANGE_FILE);
    public const string ERROR_DOWNLOAD_FILE = nameof(ERROR_DOWNLOAD_FILE);
    public const string ERROR_UNZIP_FILE = nameof(ERROR_UNZIP_FILE);
    public const string ERROR_READ_FILE = nameof(ERROR_READ_FILE);
    public const string ERROR_START_SERVICE = nameof(ERROR_START_SERVICE);
    public const string ERROR_SET_VERSION = nameof(ERROR_SET_VERSION);
    public const string ERROR_CHEKING_ACTION = nameof(ERROR_CHEKING_ACTION);
    public const string ERROR_GET_CONFIGURATION = nameof(ERROR_GET_CONFIGURATION);
    public const string ERROR_UPLOAD_ERROR = nameof(ERROR_UPLOAD_ERROR);
    public const string ERROR_MONITOR_SETTINGS_CONFIG = nameof(ERROR_MONITOR_SETTINGS_CONFIG);
    //info
    public const string INFO_DISTRIBUTOR_INSTALL = nameof(INFO_DISTRIBUTOR_INSTALL);
    public const string INFO_EXECUTE_ACTION_SUCCESS = nameof(INFO_EXECUTE_ACTION_SUCCESS);
    public const string INFO_EXECUTE_UPDATE_SUCCESS = nameof(INFO_EXECUTE_UPDATE_SUCCESS);
    public const string INFO_UPDATE_START = nameof(INFO_UPDATE_START);
    public const string INFO_UPDATE_FINISHED = nameof(INFO_UPDATE_FINISHED);

    //warning
    public const string WARNING_EXECUTING_RETRY = nameof(WARNING_EXECUTING_RETRY);
    /// <summary>
    /// The warning codes also take their values from nameof.
    /// </summary>
    public const string WARNING_DATABASE_PRIVILEGES = nameof(WARNING_DATABASE_PRIVILEGES);
    public const string WARNING_DATABASE_VALIDATION = nameof(WARNING_DATABASE_VALIDATION);

    //Mensagem
    public const string MSG_ERROR_UPDATE_START_SERVICE = "Processo de atualização finalizou com sucesso. Porém não conseguiu iniciar o serviço.";
    /// <summary>
    /// The Portuguese messages below are format strings, and this one takes the service name in
    /// {0}.
    /// </summary>
    public const string MSG_ERROR_INSTALL_START_SERVICE = "O processo de instalação finalizou com sucesso. Porém não conseguiu iniciar o serviço {0}.";
    public const string MSG_ERROR_UPDATE_ERROR = "Processo de atualização finalizou com inconsistências !!!";

    /// <summary>
    /// {0} and {1} are shown together after "Erro:", so two values are expected.
    /// </summary>
    public const string MSG_ERROR_CHEKING_UPDATE = "Ocorreu um erro (Erro: {0} {1}) ao tentar obter as informações sobre novas versões. App não sofreu modificações e continua em funcionamento.";
    public const string MSG_ERROR_DOWNLOAD_FILE = "Erro ao baixar o arquivo de atualização da versão {0}";
    public const string MSG_ERROR_UNZIP_FILE = "Erro ao descompactar o arquivo de atualização da versão {0}";
    public const string MSG_ERROR_UPDATE_SERVER_VERSION = "Processo de atualização finalizou com sucesso. Porém não conseguiu registrar a versão no servidor.";
    public const string MSG_ERROR_UPDATE_LOCAL_VERSION = "Processo de atualização finalizou com sucesso. Porém não conseguiu registrar a versão no {0} do distribuidor.";

    public const string MSG_ERROR_EXECUTION_ACTION = "Ocorreu um erro ao tentar executar a ação {0}.";
    public const string MSG_ERROR_FILE_NOT_FOUND = "Arquivo {0} não encontrato!!!";
    public const string MSG_ERROR_READ_FILE = "Erro na leitura do arquivo {0} !!!";
    /// <summary>
    /// This message takes three values: {0} after the word for distributor, then {1} and {2} after
    /// the status text.
    /// </summary>
    public const string MSG_ERROR_INSTALL_SET_VERSION = "O processo de instalação finalizou com sucesso. Porém não conseguiu registrar a versão do distribuidor {0} no servidor. Status do erro {1} {2}";

    /// <summary>
    /// {0} takes the version in both the start and the finish messages.
    /// </summary>
    public const string MSG_INFO_UPDATE_START = "Início da atualização da versão {0} do distribuidor.";
    public const string MSG_INFO_UPDATE_FINISHED = "Fim da atualização da versão {0}. Processo finalizado com sucesso!!!";

    /// <summary>
    /// These use the same two-value "Erro:" pattern as MSG_ERROR_CHEKING_UPDATE.
    /// </summary>
    public const string MSG_ERROR_CHEKING_ACTIONS = "Ocorreu um erro (Erro: {0} {1}) ao tentar obter as ações.";
    public const string MSG_ERROR_GET_CONFIGURATION = "Ocorreu um erro (Erro: {0} {1}) ao tentar obter as configurações do distribuidor.";
    /// <summary>
    /// {0} is shown in parentheses beside the retry text.
    /// </summary>
    public const string MSG_WARNING_EXECUTING_RETRY = "Executando nova tentativa ({0}).";

  }
}
