/*
 * Installer custom actions that validate a distributor key against a remote API, write the monitor
 * and service configuration files, test and deploy the database through a PowerShell script, and
 * create, start, stop and remove the two Windows services. All state lives in static fields, so
 * later calls depend on earlier ones. DistributorValidation must succeed first, because it fills
 * distributorConfig, whose function keys every other API call and config write uses.
 * DataBaseValidation builds stringConexaoBD, which DataBasePrivilegesValidation, DeployDatabase
 * and SetConfiguration reuse. UnZip must run before SetConfiguration, which edits a file that the
 * service archive provides.
 */
using System;
using System.IO;
using System.Linq;
using System.Configuration.Install;
using System.Diagnostics;
using System.Windows.Forms;
using System.Text;

using System.ServiceProcess;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Net;
using System.Net.Http;
using System.Threading;
using Newtonsoft.Json;
using System.IO.Compression;

using tortador.distributor.installer.consinco.customactions.Model;
using tortador.distributor.monitor.business.cache;

namespace tortador.distributor.installer.consinco.customactions
{
    /// <summary>
    /// Stateless in form but not in use: every method reads or writes the shared static fields
    /// below, so results depend on which methods ran earlier in the same process.
    /// </summary>
    public static class BusinessCustomActions
    {
        /// <summary>
        /// Appended to directory with no separator, so the log lands at directory +
        /// "installer.log".
        /// </summary>
        private const string fileLocalLog = "installer.log";

        /// <summary>
        /// Plain connection string built by DataBaseValidation. It stays null until that succeeds,
        /// and later callers encrypt or pass it unchanged.
        /// </summary>
        private static string stringConexaoBD;
        private static string _powershell;
        /// <summary>
        /// Read from the monitor config in DistributorValidation and sent by SetVersion. It stays 0
        /// if DistributorValidation has not run.
        /// </summary>
        private static int version;
        /// <summary>
        /// Filled only by a successful DistributorValidation. Until then, any method that reads its
        /// keys throws a NullReferenceException; Log catches it and falls back to the local file.
        /// </summary>
        private static DistributorConfig distributorConfig;
        /// <summary>
        /// Loaded lazily by GetPowerShell through GetConfiguration. It stays null if that request
        /// fails, which makes GetPowerShell pick the 32-bit path.
        /// </summary>
        private static DistributorServerConfig distributorServerConfig;

        /// <summary>
        /// Config writes are checked by encrypting the same value again and searching the file for
        /// it, which only passes if Encrypt returns the same text for the same input.
        /// </summary>
        public static monitor.business.CryptographyBusiness cryptographyBusiness = new monitor.business.CryptographyBusiness();

        /// <summary>
        /// Install root. Every path here is built by plain concatenation such as directory +
        /// @"customactions\", so it must end with a backslash.
        /// </summary>
        public static string directory;

        /// <summary>
        /// Used in every API route and written into both configs. DistributorValidation calls Trim
        /// on it, so a null value throws there.
        /// </summary>
        public static string keyDistributor;

        /// <summary>
        /// These database fields hold trimmed copies of the user's input. databaseSID holds either
        /// a SID or a service name, depending on typeSID in DataBaseValidation.
        /// </summary>
        private static string databaseSID;

        private static string databaseHost;

        private static string databasePort;

        private static string databaseUser;

        private static string databasePwd;

        /// <summary>
        /// Used only by SetConfiguration, to fill the schema placeholder.
        /// </summary>
        private static string schemaDatabase;

        #region Monitoramento

        /// <summary>
        /// Função para gerar log no portal dos distribuidores
        /// </summary>
        /// <param name="code">Código retornado pelo App</param>
        /// <param name="mensagem">Mensagem com mais detalhes do log</param>
        public static void Log(string code, string mensagem)
        {
            try
            {
                // Sets TLS 1.2 process-wide through ServicePointManager before each request, so
                // the setting also covers any HTTP call made later.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                // The route template takes the distributor key, and the endpoint is the base API
                // URL followed by that route.
                string route = string.Format(SettingsConstants.API_POST_LOG, keyDistributor);
                string endpoint = SettingsConstants.URL_INSTALLER_API + route;
                string json = JsonConvert.SerializeObject(new LogModel(1, code, mensagem));
                using (var httpClient = new HttpClient())
                {
                    // Needs distributorConfig; before DistributorValidation succeeds this line
                    // throws, and the catch below writes the failure locally.
                    httpClient.DefaultRequestHeaders.Add("x-functions-key", distributorConfig.monitorFunctionKey);
                    // Blocks on .Result, so the install thread waits for the HTTP round trip.
                    HttpResponseMessage retorno = httpClient.PostAsync(endpoint, new StringContent(json, Encoding.UTF8, "application/json")).Result;
                    if (retorno.IsSuccessStatusCode)
                    {
                        // A successful response body is read and discarded; only failures are
                        // recorded.
                        _ = retorno.Content.ReadAsStringAsync().Result;
                    }
                    else
                    {
                        // A non-success status is not thrown; it goes only to the local log file.
                        LogFile("UNEXPECTED_ERROR", "API ERROR: StatusCode: " + retorno.StatusCode.ToString() + " | RequestMessage: " + retorno.RequestMessage?.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure, including network errors, is written to the local file instead of
                // propagating, so calling Log never aborts the install.
                LogFile("ERROR_INSTALL_ERROR", "[" + ex.Message + "] " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Função para gerar log no portal dos distribuidores
        /// </summary>
        /// <param name="exception">Excessão lançada pelo processo</param>
        public static void Log(Exception exception)
        {
            try
            {
                // The inner Log already swallows its own errors, so this catch only sees failures
                // in building the message, such as a null exception.
                Log("ERROR_INSTALL_ERROR", string.Format("[{0}]     - {1}", exception.Message, exception.StackTrace));
            }
            catch (Exception ex)
            {
                LogFile("ERROR_INSTALL_ERROR", "[" + ex.Message + "] " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Função para gerar log no computador do cliente
        /// </summary>
        /// <param name="code">Código retornado pelo App</param>
        /// <param name="mensagem">Mensagem com mais detalhes do log</param>
        public static void LogFile(string code, string mensagem)
        {
            try
            {
                // Opens in append mode, so each call adds one line to directory + "installer.log"
                // and keeps earlier runs.
                using (StreamWriter streamWriter = new StreamWriter(directory + fileLocalLog, true))
                {
                    // DateTime.Now.ToString() uses the current culture, so the timestamp format
                    // follows the machine's regional settings.
                    streamWriter.WriteLine("[" + DateTime.Now.ToString() + "]   " + code + "  -  " + mensagem);
                    streamWriter.Close();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Fetches server-side settings into distributorServerConfig. On a non-success status it
        /// logs locally and leaves the field unchanged. GetPowerShell calls it when the field is
        /// still null.
        /// </summary>
        public static void GetConfiguration()
        {
            try
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                string route = string.Format(SettingsConstants.API_GET_CONFIGURATION, keyDistributor);
                string url = SettingsConstants.URL_INSTALLER_API + route;

                using (var httpClient = new HttpClient())
                {
                    httpClient.DefaultRequestHeaders.Add("x-functions-key", distributorConfig.monitorFunctionKey);

                    HttpResponseMessage retorno = httpClient.GetAsync(url).Result;
                    if (retorno.IsSuccessStatusCode)
                    {
                        distributorServerConfig = JsonConvert.DeserializeObject<DistributorServerConfig>(retorno.Content.ReadAsStringAsync().Result);
                    }
                    else
                    {
                        LogFile("UNEXPECTED_ERROR", "API ERROR: StatusCode: " + retorno.StatusCode.ToString() + " | RequestMessage: " + retorno.RequestMessage?.ToString());
                    }
                }
            }
            catch (Exception ex)
            {
                // Network or parse errors go to the remote log, which needs distributorConfig; if
                // that also fails, Log writes locally.
                Log("ERROR_GET_CONFIGURATION", "[" + ex.Message + "] " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Função para validar a chave no portal do distribuidor
        /// </summary>
        public static void DistributorValidation()
        {
            // Whitespace-only keys are rejected before any request is made.
            if (keyDistributor.Trim() == string.Empty)
            {
                throw new Exception(string.Format(Resources.ERROR_DISTRIBUTOR_KEY_NULL));
            }

            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            string route = string.Format(SettingsConstants.API_GET_DISTRIBUTOR, keyDistributor);
            string endpoint = SettingsConstants.URL_INSTALLER_API + route;

            using (var httpClient = new HttpClient())
            {
                // This request uses a fixed header key, because distributorConfig, which holds the
                // monitor key used by the later calls, is only filled from this response.
                httpClient.DefaultRequestHeaders.Add("x-functions-key", @"<MONITOR_FUNCTION_KEY>");
                using (HttpResponseMessage retorno = httpClient.GetAsync(endpoint).Result)
                {
                    if (retorno.IsSuccessStatusCode)
                    {
                        // This response becomes distributorConfig, which every later API call and
                        // config write depends on.
                        distributorConfig = JsonConvert.DeserializeObject<DistributorConfig>(retorno.Content.ReadAsStringAsync().Result);
                    }
                    else
                    {
                        // Any non-success status, not only a not-found, is reported as an invalid
                        // key.
                        throw new Exception(string.Format(Resources.ERROR_INVALID_DISTRIBUTOR_KEY, keyDistributor));
                    }
                }
            }

            // The monitor config must already exist under the monitor service folder; if it is
            // missing, File.ReadAllText throws and validation fails.
            string json = File.ReadAllText(directory + SettingsConstants.MONITOR_SERVICE_PATH + SettingsConstants.FILE_MONITOR_CONFIG);
            LocalConfig local= JsonConvert.DeserializeObject<LocalConfig>(json);
            // The version is captured before the file is rewritten, and SetVersion later reports
            // it.
            version = local.Version;

            local.DistributorCode = keyDistributor;
            local.WorkFolder = directory;
            // The same literal is used by CreateWindowsServices as the display name of the second
            // service it registers.
            local.ServiceName = "Norvia - Integradora Consinco";
            local.ApiMonitor = SettingsConstants.URL_INSTALLER_API;
            
            // Both function keys are stored encrypted, while the gateway URL and API base URL stay
            // plain.
            local.FunctionKeyMonitor = cryptographyBusiness.Encrypt(distributorConfig.monitorFunctionKey);
            local.FunctionKeyGateway = cryptographyBusiness.Encrypt(distributorConfig.gatewayFunctionKey);
            local.ApiGateway =  distributorConfig.gatewayURL;

            // Fixed values that overwrite whatever the shipped file held on each run.
            local.TimeCheckMonitoringActions = 180;
            local.TimeCheckSpecificActions = 15;
            local.TimeCheckUpdates = 180;


            // Rewrites the whole file from the LocalConfig object. If DataBaseValidation runs
            // after this, the connection-string placeholder it replaces as text must survive this
            // deserialize/serialize round trip.
            json = JsonConvert.SerializeObject(local, Formatting.Indented);
            File.WriteAllText(directory + SettingsConstants.MONITOR_SERVICE_PATH + SettingsConstants.FILE_MONITOR_CONFIG, json);

            // Re-reads the file and checks that each written value appears in it as text; any
            // missing value is reported as a save failure for this key.
            json = File.ReadAllText(directory + SettingsConstants.MONITOR_SERVICE_PATH + SettingsConstants.FILE_MONITOR_CONFIG);
            if (!(json.Contains(keyDistributor) && json.Contains("Norvia - Integradora Consinco") && json.Contains(SettingsConstants.URL_INSTALLER_API) && json.Contains(cryptographyBusiness.Encrypt(distributorConfig.gatewayFunctionKey)) && json.Contains(cryptographyBusiness.Encrypt(distributorConfig.monitorFunctionKey)) && json.Contains(distributorConfig.gatewayURL)))
            {
                throw new Exception(string.Format(Resources.ERRO_SALVE_MONITOR_CONFIG, keyDistributor));
            }
        }

        /// <summary>
        /// Função para validar os dados do banco e atualizar o arquivo .config
        /// </summary>
        /// <param name="typeSID">Tipo da string de conexão do oracle (false= Service Name; true=SID)</param>
        /// <param name="Host">Host do banco de dados do Consinco</param>  
        /// <param name="Port">Porta do banco de dados do Consinco</param>  
        /// <param name="SID">Instancia do banco de dados do Consinco</param>  
        /// <param name="User">Usuario/Credencial do banco de dados do Consinco</param>  
        /// <param name="Pwd">Senha do banco de dados do Consinco</param>  
        /// <returns> Bool informando se validação ocorreu com sucesso  </returns>
        public static bool DataBaseValidation(bool typeSID, string Host, string Port, string SID, string User, string Pwd, string Schema)
        {
            try
            {
                // Calling Trim on a null argument throws; the catch below rethrows it as a plain
                // Exception with the same message.
                databaseSID = SID.Trim();
                databaseHost = Host.Trim();
                databasePort = Port.Trim();
                databaseUser = User.Trim();
                databasePwd = Pwd.Trim();
                schemaDatabase = Schema.Trim();

                if (typeSID)
                {
                    stringConexaoBD = @"Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = " + databaseHost + ")(PORT = " + databasePort + ")))(CONNECT_DATA = (SID = " + databaseSID + "))); User ID=" + databaseUser + "; Password=" + databasePwd + "";
                }
                else
                {
                    stringConexaoBD = @"Data Source=(DESCRIPTION = (ADDRESS_LIST = (ADDRESS = (PROTOCOL = TCP)(HOST = " + databaseHost + ")(PORT = " + databasePort + ")))(CONNECT_DATA = (SERVICE_NAME = " + databaseSID + "))); User ID=" + databaseUser + "; Password=" + databasePwd + "";
                }

                string erro;
                // Default flags run the script's Validation action, which only tests the
                // connection.
                bool Result = Database(stringConexaoBD, out erro);

                if (Result == false)
                {
                    // The raw script output goes to the remote log before it is mapped to a
                    // user-facing message.
                    Log("WARNING_DATABASE_VALIDATION", erro);
                    string ErrorCodeSQL = string.Empty;
                    if (erro.Contains("ORA-"))
                    {
                        // Takes 9 characters from the first "ORA-": for "... ORA-12541: no
                        // listener" it gives "ORA-12541". If no code appears, it stays empty.
                        ErrorCodeSQL = erro.Substring(erro.IndexOf("ORA-"), 9);
                    }
                    // ORA-01017 maps to a credential message naming the user, and ORA-12505 or
                    // ORA-12514 to an instance message naming the SID. Any other error gets a
                    // generic message carrying the extracted code.
                    if (erro.Contains("ORA-01017"))
                    {
                        throw new Exception(string.Format(Resources.ERROR_CONECTION_STRING_CREDENTIAL, databaseUser));
                    }
                    else if (erro.Contains("ORA-12505") || erro.Contains("ORA-12514"))
                    {
                        throw new Exception(string.Format(Resources.ERROR_CONECTION_STRING_INSTANCE, databaseSID));
                    }
                    else
                    {
                        throw new Exception(string.Format(Resources.ERROR_CONECTION_STRING, ErrorCodeSQL));
                    }
                }
                else
                {
                    // Plain text replace of the placeholder in the monitor config. On a rerun with
                    // the same values the placeholder is gone, but the check below still passes
                    // because the same encrypted text is already there.
                    string txt = File.ReadAllText(directory + SettingsConstants.MONITOR_SERVICE_PATH + SettingsConstants.FILE_MONITOR_CONFIG);
                    txt = txt.Replace("{{ConectionString}}", cryptographyBusiness.Encrypt(stringConexaoBD));
                    File.WriteAllText(directory + SettingsConstants.MONITOR_SERVICE_PATH + SettingsConstants.FILE_MONITOR_CONFIG, txt);

                    txt = File.ReadAllText(directory + SettingsConstants.MONITOR_SERVICE_PATH + SettingsConstants.FILE_MONITOR_CONFIG);
                    if (!txt.Contains(cryptographyBusiness.Encrypt(stringConexaoBD)))
                    {
                        throw new Exception(string.Format(Resources.ERRO_SALVE_MONITOR_CONFIG, keyDistributor));
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Every failure leaves as a new plain Exception that carries only the message, so
                // the method either returns true or throws and never returns false.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Função para validar as pemissões do usuario do banco
        /// </summary>
        /// <param name="mensagem">Caso ocorra um erro esse parametro ira preencher o erro</param>
        /// <returns> Bool informando se validação ocorreu com sucesso </returns>
        public static bool DataBasePrivilegesValidation(out string mensagem)
        {
            try
            {
                string Tables = string.Empty;
                string Synonyms = string.Empty;
                string Insert = string.Empty;
                string Update = string.Empty;
                string Execute = string.Empty;
                string Delete = string.Empty;

                // The flags select the script's Privileges action.
                bool Result = Database(stringConexaoBD, out mensagem, false, true);

                if (Result == false)
                {
                    // Removes newlines, spaces and colons so the report becomes one token string.
                    // For example, "ORA-20999: |CREATE_TABLE|SYNONYM_X|FIM|" becomes
                    // "ORA-20999|CREATE_TABLE|SYNONYM_X|FIM|".
                    mensagem = mensagem.Replace(Environment.NewLine, "").Trim().Replace(" ", "").Replace(":", "");
                    // Only an ORA-20999 report counts as missing privileges. Any other failure,
                    // including an empty message from a script that failed to start, is logged and
                    // returns true, so the install continues.
                    if (mensagem.Contains("ORA-20999"))
                    {
                        // Keeps the text between ORA-20999 and "|FIM|" and drops the code, turning
                        // the example into "|CREATE_TABLE|SYNONYM_X". If "|FIM|" is absent, the
                        // length is negative and Substring throws, which leads to the generic
                        // error below.
                        mensagem = mensagem.Substring(mensagem.IndexOf("ORA-20999"), mensagem.IndexOf("|FIM|") - mensagem.IndexOf("ORA-20999")).Replace("ORA-20999", "");
                    }
                    else
                    {
                        Log("WARNING_DATABASE_PRIVILEGES", mensagem);
                        return true;
                    }

                    Log("WARNING_DATABASE_PRIVILEGES", mensagem);
                    // Empty pieces from the leading pipe match nothing. The order of checks
                    // decides which group a token joins, and the four CREATE_ tokens add a fixed
                    // label rather than the token itself.
                    foreach (string key in mensagem.Split('|'))
                    {
                        if (key.Contains("CREATE_TABLE"))
                        {
                            ConcatTextPrivileges(ref Tables, "Criação de tabelas", ", ");
                        }
                        else if (key.Contains("CREATE_VIEW"))
                        {
                            ConcatTextPrivileges(ref Tables, "Criação de Views", ", ");
                        }
                        else if (key.Contains("CREATE_TRIGGER"))
                        {
                            ConcatTextPrivileges(ref Tables, "Criação de Triggers", ", ");
                        }
                        else if (key.Contains("CREATE_PROCEDURE"))
                        {
                            ConcatTextPrivileges(ref Tables, "Criação de Procedures", ", ");
                        }
                        else if (key.Contains("SYNONYM_"))
                        {
                            // The prefix is stripped from the whole accumulated text, so
                            // "SYNONYM_X" is listed as "X".
                            ConcatTextPrivileges(ref Synonyms, key, ", ", "SYNONYM_");
                        }
                        else if (key.Contains("INSERT_"))
                        {
                            ConcatTextPrivileges(ref Insert, key, ", ", "INSERT_");
                        }
                        else if (key.Contains("UPDATE_"))
                        {
                            ConcatTextPrivileges(ref Update, key, ", ", "UPDATE_");
                        }
                        else if (key.Contains("EXECUTE_"))
                        {
                            ConcatTextPrivileges(ref Execute, key, ", ", "EXECUTE_");
                        }
                        else if (key.Contains("DELETE_"))
                        {
                            ConcatTextPrivileges(ref Delete, key, ", ", "DELETE_");
                        }
                    }

                    // Replaces the raw report with a bullet list that holds only the non-empty
                    // groups; the caller receives it through the out parameter together with a
                    // false result.
                    mensagem = Resources.ERROR_DATABASE_PRIVILEGES;
                    mensagem += (Tables == string.Empty ? string.Empty : Environment.NewLine + "  • " + Tables);
                    mensagem += (Synonyms == string.Empty ? string.Empty : Environment.NewLine + "  • SYNONYMS PARA: " + Synonyms);
                    mensagem += (Insert == string.Empty ? string.Empty : Environment.NewLine + "  • PERMISSÃO DE INSERT PARA: " + Insert);
                    mensagem += (Update == string.Empty ? string.Empty : Environment.NewLine + "  • PERMISSÃO DE UPDATE PARA: " + Update);
                    mensagem += (Delete == string.Empty ? string.Empty : Environment.NewLine + "  • PERMISSÃO DE DELETE PARA: " + Delete);
                    mensagem += (Execute == string.Empty ? string.Empty : Environment.NewLine + "  • PERMISSÃO DE SYNONYMS\\EXECUTE PARA: " + Execute);
                }
                return Result;
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged with their stack trace and replaced by the generic
                // script-execution message.
                Log("ERROR_INSTALL_ERROR", ex.Message + ex.StackTrace);
                throw new Exception(string.Format(Resources.ERROR_EXECUTE_SCRIPTS_IN_DATABASE));
            }
        }

        /// <summary>
        /// Função para criar os servicos do sistema
        /// </summary>
        public static void CreateWindowsServices()
        {
            try
            {
                //Criar serviço
                Process ProcessStart = new Process();
                // sc.exe needs a space after "binpath=" and "start=". The resulting arguments look
                // like: create "name" binpath= "<directory>MonitorService\...exe" start= auto.
                ProcessStart.StartInfo.FileName = @"sc.exe";
                ProcessStart.StartInfo.Arguments = string.Format(@"create ""{0}"" binpath= ""{1}"" start= auto", "Norvia - Monitor Consinco", directory + @"MonitorService\tortador.distributor.monitor.service.exe");
                ProcessStart.StartInfo.CreateNoWindow = true;
                ProcessStart.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ProcessStart.Start();
                ProcessStart.WaitForExit();
                // Any nonzero exit code, for example when the service already exists, throws with
                // the service name, and the second service is then not created.
                if (ProcessStart.ExitCode != 0)
                    throw new Exception(string.Format(Resources.ERROR_CREATE_WINDOWS_SERVICE, "Norvia - Monitor Consinco"));

                ProcessStart = new Process();
                ProcessStart.StartInfo.FileName = @"sc.exe";
                ProcessStart.StartInfo.Arguments = string.Format(@"create ""{0}"" binpath= ""{1}"" start= auto", "Norvia - Integradora Consinco", directory + @"IntegradoraConsinco\norvia_service.exe");
                ProcessStart.StartInfo.CreateNoWindow = true;
                ProcessStart.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                ProcessStart.Start();
                ProcessStart.WaitForExit();
                if (ProcessStart.ExitCode != 0)
                    throw new Exception(string.Format(Resources.ERROR_CREATE_WINDOWS_SERVICE, "Norvia - Integradora Consinco"));
            }
            catch (Exception ex)
            {
                // Rethrows to the caller; nothing is logged here.
                throw ex;
            }
        }

        /// <summary>
        /// Função para remover os servicos do sistema
        /// </summary>
        public static void RemoveWindowsServices()
        {
            try
            {
                //Remover serviço
                Process ProcessStart;

                // Only services that already exist are touched. Each one is stopped before sc.exe
                // delete is started, and that process is neither awaited nor checked.
                if (ExistsWindowsServices("Norvia - Monitor Consinco"))
                {
                    WindowsServiceStop("Norvia - Monitor Consinco");

                    ProcessStart = new Process();
                    ProcessStart.StartInfo.FileName = @"sc.exe";
                    ProcessStart.StartInfo.Arguments = string.Format(@"delete ""{0}""", "Norvia - Monitor Consinco");
                    ProcessStart.StartInfo.CreateNoWindow = true;
                    ProcessStart.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    ProcessStart.Start();
                }

                if (ExistsWindowsServices("Norvia - Integradora Consinco"))
                {
                    WindowsServiceStop("Norvia - Integradora Consinco");

                    ProcessStart = new Process();
                    ProcessStart.StartInfo.FileName = @"sc.exe";
                    ProcessStart.StartInfo.Arguments = string.Format(@"delete ""{0}""", "Norvia - Integradora Consinco");
                    ProcessStart.StartInfo.CreateNoWindow = true;
                    ProcessStart.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    ProcessStart.Start();
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and not thrown, so removal never fails the uninstall.
                Log(ex);
            }
        }

        /// <summary>
        /// Função para validar se existe o servico
        /// </summary>
        /// <param name="serviceName">Nome do serviço</param>
        /// <returns>Bool informando se o serviço existe</returns>
        public static bool ExistsWindowsServices(string serviceName)
        {
            bool status = false;
            try
            {
                Process pro = new Process();
                pro.StartInfo.FileName = @"sc.exe";
                // Asks sc.exe for the key name of a display name, and treats the service as
                // existing when the captured output contains the name that was passed in.
                pro.StartInfo.Arguments = string.Format(@"GetKeyName ""{0}""", serviceName);
                pro.StartInfo.CreateNoWindow = true;
                pro.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pro.StartInfo.RedirectStandardOutput = true;
                pro.StartInfo.UseShellExecute = false;
                pro.StartInfo.ErrorDialog = false;
                pro.Start();
                // ReadToEnd returns once sc.exe closes its output, so reading needs no explicit
                // wait. Any exception leaves status false.
                status = pro.StandardOutput.ReadToEnd().Contains(serviceName);
                pro.Dispose();
            }
            catch
            {

            }

            return status;
        }

        /// <summary>
        /// Função para inicia o servico
        /// </summary>
        /// <param name="serviceName">Nome do serviço</param>
        public static void WindowsServiceStart(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                sc.Refresh();
                // Starts the service only when it is stopped or paused. If it is not Running
                // within 5 seconds, WaitForStatus throws, the catch logs it, and the polling below
                // is skipped.
                if (sc.Status == ServiceControllerStatus.Stopped || sc.Status == ServiceControllerStatus.Paused)
                {
                    sc.Start();
                    sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(5));
                }
                Thread.Sleep(2000);
                // Polls up to three times, 2 seconds apart, after an initial 2-second sleep. If
                // the service is still not Running at i = 3, about 6 seconds of sleep have passed,
                // and a remote error is logged without throwing.
                for (int i = 1; i <= 3; i++)
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        break;
                    }
                    else if (i == 3)
                    {
                        Log("ERROR_INSTALL_ERROR", string.Format("O processo de instalação finalizou com sucesso. Porém não conseguiu iniciar o serviço {0}.", serviceName));
                    }
                    else
                    {
                        Thread.Sleep(2000);
                    }
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Função para parar o servico
        /// </summary>
        /// <param name="serviceName">Nome do serviço</param>
        public static void WindowsServiceStop(string serviceName)
        {
            try
            {
                ServiceController sc = new ServiceController(serviceName);
                sc.Refresh();
                // Stops the service unless it is already stopped and waits up to 10 seconds. A
                // timeout or a missing service is logged, so RemoveWindowsServices still goes on
                // to delete.
                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    sc.Stop();
                    sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));
                }
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }

        /// <summary>
        /// Função para executar as querys no banco
        /// </summary>
        public static void DeployDatabase()
        {
            try
            {
                // Runs the script's Execute action. A false result and any exception both end in
                // the same generic message, because Database has already logged the script output.
                if (!Database(stringConexaoBD, out string mensagem, true))
                {
                    throw new Exception(string.Format(Resources.ERROR_EXECUTE_SCRIPTS_IN_DATABASE));
                }
            }
            catch
            {
                throw new Exception(string.Format(Resources.ERROR_EXECUTE_SCRIPTS_IN_DATABASE));
            }
        }

        /// <summary>
        /// Função para acionar o script que valida e cria as tabelas no banco
        /// </summary>
        public static bool Database(string stringConexao, out string mensagem, bool execute = false, bool Privileges = false)
        {
            try
            {
                string script = @".\installBDConsinco.ps1";
                // Execute takes precedence over Privileges, and neither flag means Validation.
                // Single quotes are doubled because the connection string sits inside a
                // single-quoted PowerShell argument: a password a'b is passed as 'a''b'. A null
                // string becomes empty.
                string argumentos = string.Format("-Action {0} -ConectionString '{1}'", execute ? "Execute" : Privileges ? "Privileges" : "Validation", (stringConexao ?? string.Empty).Replace("'", "''"));
                // The script path is relative and resolves against WorkingDirectory, directory +
                // "customactions\". UseShellExecute must be false for the output redirection to
                // work.
                ProcessStartInfo info = new ProcessStartInfo
                {
                    FileName = GetPowerShell(),
                    Arguments = script.Trim() + " " + argumentos.Trim(),
                    WindowStyle = ProcessWindowStyle.Hidden,
                    ErrorDialog = false,
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    WorkingDirectory = directory + @"customactions\"
                };
                using (var processResult = Process.Start(info))
                {
                    StringBuilder logStandardError = new StringBuilder();
                    StringBuilder logOutput = new StringBuilder();
                    // The handlers run on other threads. A null Data value marks the end of a
                    // stream and is skipped.
                    processResult.ErrorDataReceived += (sender, errorLine) =>
                    {
                        if (errorLine.Data != null)
                        {
                            logStandardError.AppendLine(errorLine.Data);
                        }
                    };
                    processResult.OutputDataReceived += (sender, outputLine) =>
                    {
                        if (outputLine.Data != null)
                        {
                            logOutput.AppendLine(outputLine.Data);
                        }
                    };
                    // Reading both streams asynchronously before waiting keeps a full output pipe
                    // from blocking the script while this code waits for it to exit.
                    processResult.BeginErrorReadLine();
                    processResult.BeginOutputReadLine();
                    // Waits without a timeout, so a script that never ends blocks the installer.
                    processResult.WaitForExit();
                    processResult.CancelErrorRead();
                    processResult.CancelOutputRead();

                    // Success needs exit code 0 and an empty stderr, so any stderr text, even a
                    // warning, counts as failure.
                    if (processResult.ExitCode == 0 && logStandardError.ToString().Trim().Length == 0)
                    {
                        mensagem = string.Empty;
                        return true;
                    }

                    // Stdout comes first, followed by stderr; DataBaseValidation and
                    // DataBasePrivilegesValidation search this combined text for ORA- codes.
                    mensagem = logOutput.ToString() + logStandardError.ToString();

                    Log("ERROR_INSTALL_ERROR", logOutput.ToString() + logStandardError.ToString());
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Launch failures, such as GetPowerShell not finding powershell.exe, return false
                // with an empty message, which callers cannot map to a database error code.
                mensagem = string.Empty;
                Log("ERROR_INSTALL_ERROR", ex.ToString());
                return false;
            }
        }

        /// <summary>
        /// Função para atualizar informações do arquivo .config
        /// </summary>
        public static void SetConfiguration()
        {
            // Fills the placeholders in the service config by plain text replacement. This needs
            // UnZip to have extracted that file, DistributorValidation to have set
            // distributorConfig, and DataBaseValidation to have set the connection string and
            // schema.
            string txt = File.ReadAllText(directory + SettingsConstants.DISTRIBUTOR_CONSINCO_SERVICE_PATH + SettingsConstants.FILE_SERVICE_CONSINCO_CONFIG);
            txt = txt.Replace("{{FunctionKeyGateway}}", cryptographyBusiness.Encrypt(distributorConfig.gatewayFunctionKey));
            txt = txt.Replace("{{ApiGateway}}", distributorConfig.gatewayURL);
            txt = txt.Replace("{{FunctionKeyMonitor}}", cryptographyBusiness.Encrypt(distributorConfig.monitorFunctionKey));
            txt = txt.Replace("{{ApiMonitor}}", SettingsConstants.URL_INSTALLER_API);
            txt = txt.Replace("{{ConectionString}}", cryptographyBusiness.Encrypt(stringConexaoBD));
            txt = txt.Replace("{{DistributorCode}}", keyDistributor);
            txt = txt.Replace("{{Schema}}", schemaDatabase);
            File.WriteAllText(directory + SettingsConstants.DISTRIBUTOR_CONSINCO_SERVICE_PATH + SettingsConstants.FILE_SERVICE_CONSINCO_CONFIG, txt);

            txt = File.ReadAllText(directory + SettingsConstants.DISTRIBUTOR_CONSINCO_SERVICE_PATH + SettingsConstants.FILE_SERVICE_CONSINCO_CONFIG);
            // Only the gateway key and the gateway URL are checked after writing; the other
            // substitutions are not verified.
            if (!(txt.Contains(cryptographyBusiness.Encrypt(distributorConfig.gatewayFunctionKey)) && txt.Contains(distributorConfig.gatewayURL)))
            {
                throw new Exception(string.Format(Resources.ERRO_SALVE_SERVICE_CONFIG, keyDistributor));
            }
        }

        public static void UnZip()
        {
            string zipPath = directory + @"customactions\" + "Service.zip";

            if (File.Exists(zipPath))
            {
                // Each archive is deleted after extraction, so a second run finds no zip and
                // throws. If Service.zip is missing, the method throws before database.zip is
                // looked at.
                ZipFile.ExtractToDirectory(zipPath, directory + SettingsConstants.DISTRIBUTOR_CONSINCO_SERVICE_PATH);
                File.Delete(zipPath); 
            }
            else
            {
                throw new Exception("Erro ao dentar descompactar arquivos referente ao serviço.");
            }

            zipPath = directory + @"customactions\" + "database.zip";

            if (File.Exists(zipPath))
            {
                // database.zip is extracted into the customactions folder, which is the working
                // directory Database uses for its script.
                ZipFile.ExtractToDirectory(zipPath, directory + @"customactions\");
                File.Delete(zipPath);
            }
            else
            {
                throw new Exception("Erro ao dentar descompactar arquivos referente ao serviço.");
            }
        }

        /// <summary>
        /// Função para atualizar o versionamento dos distribuidores
        /// </summary>
        public static bool SetVersion()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // Sends the version read by DistributorValidation, or 0 if it never ran.
            string json = JsonConvert.SerializeObject(new InstallationStatus(version));
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("x-functions-key", distributorConfig.monitorFunctionKey);
                // Builds the PATCH request by hand from an HttpMethod, with the distributor key in
                // the route.
                HttpRequestMessage request = new HttpRequestMessage(new HttpMethod("PATCH"), SettingsConstants.URL_INSTALLER_API + string.Format(SettingsConstants.API_PATCH_VERSION, keyDistributor))
                {
                    Content = new StringContent(json, Encoding.UTF8, "application/json")
                };
                HttpResponseMessage retorno = httpClient.SendAsync(request).Result;
                // A non-success status is logged with its response body and returns false. Network
                // exceptions are not caught here and reach the caller.
                if (retorno.IsSuccessStatusCode)
                {
                    return true;
                }
                else
                {
                    Log("ERROR_INSTALL_ERROR", string.Format("O processo de instalação finalizou com sucesso. Porém não conseguiu registrar a versão do distribuidor {0} no servidor. Status do erro {1} {2}",
                                                            keyDistributor, retorno.StatusCode.ToString(), retorno.Content.ReadAsStringAsync().Result));
                    return false;
                }
            }
        }

        /// <summary>
        /// Função para alterar permissões da pasta de instalação
        /// </summary>
        public static void SetPermissionsOnFolder()
        {
            try
            {
                // Well-known SIDs avoid looking up account names, which differ between Windows
                // languages.
                SecurityIdentifier localService = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                SecurityIdentifier networkService = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);

                DirectorySecurity dSecurity = Directory.GetAccessControl(directory);
                // Each account gets one container-inherit rule and one object-inherit rule, so
                // read and execute rights reach the folder, its subfolders and its files.
                dSecurity.AddAccessRule(new FileSystemAccessRule(localService, FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                dSecurity.AddAccessRule(new FileSystemAccessRule(localService, FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
                dSecurity.AddAccessRule(new FileSystemAccessRule(networkService, FileSystemRights.ReadAndExecute, InheritanceFlags.ContainerInherit, PropagationFlags.None, AccessControlType.Allow));
                dSecurity.AddAccessRule(new FileSystemAccessRule(networkService, FileSystemRights.ReadAndExecute, InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));

                // Writes the ACL back to the install folder. A failure here, such as missing
                // administrator rights, is only logged.
                Directory.SetAccessControl(directory, dSecurity);
            }
            catch (Exception ex)
            {
                Log(ex);
            }
        }
        #endregion

        #region Privates Methods
        /// <summary>
        /// Função para buscar a localização do powershell no servidor
        /// </summary>
        /// <returns>Caminho contendo o executável do power shell.</returns>
        private static string GetPowerShell()
        {
            // Returns the cached path when one is set; otherwise the path is resolved again on
            // each call.
            if (_powershell != null)
                return _powershell;

            // Loads the server settings on first use. If that fails, the field stays null and the
            // 32-bit path is chosen below.
            if (distributorServerConfig == null)
                GetConfiguration();

            // The 64-bit path is used only when server settings were loaded and
            // PowershellDefault32bits is false; every other case uses SysWOW64.
            if (distributorServerConfig != null && !distributorServerConfig.PowershellDefault32bits)
                return GetPowerShell64bits();
            else
                return GetPowerShell32bits();
        }

        private static string GetPowerShell32bits()
        {
            // GetLogicalDrives returns roots such as "C:\" with a trailing backslash, so
            // concatenation forms a full path. The first drive in list order that has the file
            // wins; if none has it, the method throws.
            foreach (string disk in Directory.GetLogicalDrives())
            {
                if (File.Exists(disk + @"Windows\SysWOW64\WindowsPowerShell\v1.0\powershell.exe"))
                {
                    return disk + @"Windows\SysWOW64\WindowsPowerShell\v1.0\powershell.exe";
                }
            }
            throw new Exception("Powershell 32bits não encontrado");
        }

        private static string GetPowerShell64bits()
        {
            foreach (string disk in Directory.GetLogicalDrives())
            {
                if (File.Exists(disk + @"Windows\System32\WindowsPowerShell\v1.0\powershell.exe"))
                {
                    return disk + @"Windows\System32\WindowsPowerShell\v1.0\powershell.exe";
                }
            }
            throw new Exception("Powershell 64bits não encontrado");
        }

        /// <summary>
        /// Joins text2 onto text1 with the separator, then, if replace is given, removes it from
        /// the whole result. For example, "" plus "SYNONYM_A" gives "A", and adding "SYNONYM_B"
        /// gives "A, B", but an occurrence of the prefix inside a name is removed too.
        /// </summary>
        private static void ConcatTextPrivileges(ref string text1, string text2, string separator, string replace = "")
        {
            if (text1.Length == 0)
            {
                text1 = text2;
            }
            else
            {
                text1 = string.Format("{0}{1}{2}", text1, separator, text2);
            }
            if (replace.Length > 0)
            {
                text1 = text1.Replace(replace, "");
            }
        }
        #endregion
    }
}
