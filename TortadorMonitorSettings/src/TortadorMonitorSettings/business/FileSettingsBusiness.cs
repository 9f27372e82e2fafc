/*
 * Loads and rewrites the settings shared by three sibling applications, each in a folder one level
 * above the running application's base directory. These are a JSON .config for the monitor
 * service, an XML .exe.config for the Winthor integration and a JSON appsettings.json for the
 * Consinco integration. The constructor reads the monitor file, which is required, and passes its
 * secret values through CryptographyBusiness.Decrypt. It then takes the schema from whichever
 * integration file exists. UpdateSettings encrypts the three secrets once and writes them, with an
 * optional schema and URLs, into each file in turn. A null argument leaves the existing value in
 * place.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace tortador.distributor.monitor.business
{
    public class FileSettingsBusiness
    {
        /// <summary>
        /// Copied from the monitor file as stored, without decryption.
        /// </summary>
        public string DistributorCode { get; private set; }
        public string ConnectionString { get; private set; }
        public string FunctionKeyGateway { get; private set; }
        public string ApiGateway { get; private set; }
        public string FunctionKeyMonitor { get; private set; }
        public string ApiMonitor { get; private set; }
        /// <summary>
        /// Stays null when neither integration file exists.
        /// </summary>
        public string Schema { get; private set; }

        /// <summary>
        /// One instance serves both the decryption in the constructor and the encryption in
        /// UpdateSettings.
        /// </summary>
        private readonly CryptographyBusiness cryptographyBusiness = new CryptographyBusiness();

        public FileSettingsBusiness()
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + @"..\MonitorService\.config";
            // Without the monitor file the object cannot be built, because the constructor throws
            // here.
            if (File.Exists(path)) // Leitura e separação do valor do ".config"
            {
                dynamic obj = JsonConvert.DeserializeObject(File.ReadAllText(path));
                DistributorCode = obj.DistributorCode;
                // The file's key is spelled ConectionString, and ChangeMonitorSettings writes back
                // under that same spelling. Convert.ToString turns the dynamic JSON value into a
                // string before it is decrypted.
                ConnectionString = cryptographyBusiness.Decrypt(Convert.ToString(obj.ConectionString));
                FunctionKeyGateway = cryptographyBusiness.Decrypt(Convert.ToString(obj.FunctionKeyGateway));
                ApiGateway = obj.ApiGateway;
                FunctionKeyMonitor = cryptographyBusiness.Decrypt(Convert.ToString(obj.FunctionKeyMonitor));
                ApiMonitor = obj.ApiMonitor;
            }
            else
                throw new FileNotFoundException("File not found: " + path);

            path = AppDomain.CurrentDomain.BaseDirectory + @"..\IntegradoraWinthor\IntegradoraTorderexWinthor.Service.exe.config";
            if (File.Exists(path)) // Leitura e separação do Schema do Winthor
            {
                XmlDocument xmlDocument = new XmlDocument();
                xmlDocument.Load(path);
                // The loop does not stop at the first match, so if Winthor_Schema appears twice
                // the later entry wins.
                foreach (XmlElement item in xmlDocument.GetElementsByTagName("add"))
                {
                    if (item.Attributes["key"].Value == "Winthor_Schema")
                        Schema = item.Attributes["value"].Value;
                }
            }

            path = AppDomain.CurrentDomain.BaseDirectory + @"..\IntegradoraConsinco\appsettings.json";
            // This runs after the Winthor read, so when both files exist Consinco's
            // prefixConnection replaces the Winthor schema.
            if (File.Exists(path)) // Leitura e separação do Schema do Consinco
            {
                JObject jsonConsinco = JObject.Parse(File.ReadAllText(path));
                Schema = jsonConsinco["ConnectionStrings"]["prefixConnection"].ToString();
            }
        }

        /// <summary>
        /// Passes null for the schema and both URLs, so only the connection string and the two
        /// function keys change.
        /// </summary>
        public void UpdateSettings(string connectionString, string functionKeyGateway, string functionKeyMonitor)
        {
            UpdateSettings(connectionString, functionKeyGateway, functionKeyMonitor, null, null, null);
        }

        public void UpdateSettings(string connectionString, string functionKeyGateway, string functionKeyMonitor, string schema, string torderexTortadorUrl, string torderexMonitorUrl)
        {
            // Each secret is encrypted once here, and the same encrypted text is written to all
            // three files.
            connectionString = cryptographyBusiness.Encrypt(connectionString);
            functionKeyGateway = cryptographyBusiness.Encrypt(functionKeyGateway);
            functionKeyMonitor = cryptographyBusiness.Encrypt(functionKeyMonitor);

            // The monitor file is written first, and its method throws if the file is missing,
            // before the other two files are touched. The Winthor and Consinco methods just skip a
            // missing file.
            ChangeMonitorSettings(connectionString, functionKeyGateway, functionKeyMonitor, torderexTortadorUrl, torderexMonitorUrl);
            ChangeWinthorParameter(connectionString, functionKeyGateway, schema, torderexTortadorUrl);
            ChangeConsincoParameter(connectionString, functionKeyGateway, functionKeyMonitor, torderexTortadorUrl, torderexMonitorUrl, schema);
        }

        /// <summary>
        /// Null or empty arguments keep the stored value, so the short UpdateSettings overload
        /// leaves ApiGateway and ApiMonitor unchanged.
        /// </summary>
        private void ChangeMonitorSettings(string connectionString = null, string functionKeyGateway = null, string functionKeyMonitor = null, string torderexTortadorUrl = null, string torderexMonitorUrl = null)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + @"..\MonitorService\.config";
            if (File.Exists(path))
            {
                string ConfigJson = File.ReadAllText(path);
                dynamic obj = JsonConvert.DeserializeObject(ConfigJson);
                if (!String.IsNullOrEmpty(connectionString)) obj.ConectionString = connectionString;
                if (!String.IsNullOrEmpty(functionKeyGateway)) obj.FunctionKeyGateway = functionKeyGateway;
                if (!String.IsNullOrEmpty(functionKeyMonitor)) obj.FunctionKeyMonitor = functionKeyMonitor;
                if (!String.IsNullOrEmpty(torderexTortadorUrl)) obj.ApiGateway = torderexTortadorUrl;
                if (!String.IsNullOrEmpty(torderexMonitorUrl)) obj.ApiMonitor = torderexMonitorUrl;

                // Re-serialising rewrites the whole file with indented formatting, replacing its
                // previous layout.
                ConfigJson = JsonConvert.SerializeObject(obj, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(path, ConfigJson);
            }
            else
                throw new FileNotFoundException("File not found: " + path);
        }

        /// <summary>
        /// Only the function key for the gateway is written here, since this file has no entry for
        /// the monitor key or the monitor URL.
        /// </summary>
        private void ChangeWinthorParameter(string connectionString = null, string functionKeyGateway = null, string schema = null, string torderexTortadorUrl = null)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + @"..\IntegradoraWinthor\IntegradoraTorderexWinthor.Service.exe.config";
            if (File.Exists(path))
            {
                XDocument xdoc = XDocument.Load(path);

                //Connection in Winthor
                var configWinthorConnection = xdoc.Descendants("add")
                    .FirstOrDefault(e => e.Attribute("key").Value == "Winthor_Conexao");
                // Only existing add entries are updated; a key absent from the file is not
                // created.
                if (configWinthorConnection != null && !string.IsNullOrEmpty(connectionString))
                {
                    configWinthorConnection.SetAttributeValue("value", connectionString);
                }

                //Function Key in Winthor
                var configWinthorKey = xdoc.Descendants("add")
                    .FirstOrDefault(e => e.Attribute("key").Value == "TorderexTortador_Token");
                if (configWinthorKey != null && !string.IsNullOrEmpty(functionKeyGateway))
                {
                    configWinthorKey.SetAttributeValue("value", functionKeyGateway);
                }

                //Winthor_Schema in Winthor
                var configWinthorSchema = xdoc.Descendants("add")
                    .FirstOrDefault(e => e.Attribute("key").Value == "Winthor_Schema");
                if (configWinthorSchema != null && !string.IsNullOrEmpty(schema))
                {
                    configWinthorSchema.SetAttributeValue("value", schema);
                }

                //TorderexTortador_URL in Winthor
                var configWinthorTortadorURL = xdoc.Descendants("add")
                    .FirstOrDefault(e => e.Attribute("key").Value == "TorderexTortador_URL");
                if (configWinthorTortadorURL != null && !string.IsNullOrEmpty(torderexTortadorUrl))
                {
                    configWinthorTortadorURL.SetAttributeValue("value", torderexTortadorUrl);
                }

                // The document is saved even when no entry changed.
                xdoc.Save(path);
            }
        }

        /// <summary>
        /// Unlike the other two writers, this one checks only for null, so an empty string does
        /// overwrite the stored value.
        /// </summary>
        private void ChangeConsincoParameter(string connectionString = null, string functionKeyGateway = null, string functionKeyMonitor = null, string torderexTortadorUrl = null, string torderexMonitorUrl = null, string schema = null)
        {
            string path = AppDomain.CurrentDomain.BaseDirectory + @"..\IntegradoraConsinco\appsettings.json";
            if (File.Exists(path))
            {
                // The URLs are stored as templates with a {0} placeholder appended. For example,
                // "base" and "base/" both become "base/distributor/{0}" for BaseUrl, and
                // "base/monitor/distributor/{0}" for BaseUrlMonitor.
                dynamic jsonObj = JsonConvert.DeserializeObject(File.ReadAllText(path));

                //Function Key in Consinco
                if (functionKeyGateway != null)
                    jsonObj["ApiSettings"]["Key"] = functionKeyGateway;

                //Monitor Function Key in Consinco
                if (functionKeyMonitor != null)
                    jsonObj["ApiSettings"]["keyMonitor"] = functionKeyMonitor;

                //TorderexTortador_URL in Consinco
                if (torderexTortadorUrl != null)
                    jsonObj["ApiSettings"]["BaseUrl"] = torderexTortadorUrl.EndsWith("/") ? torderexTortadorUrl + "distributor/{0}" : torderexTortadorUrl + "/distributor/{0}";

                //TorderexMonitor_URL in Consinco
                if (torderexMonitorUrl != null)
                    jsonObj["ApiSettings"]["BaseUrlMonitor"] = torderexMonitorUrl.EndsWith("/") ? torderexMonitorUrl + "monitor/distributor/{0}" : torderexMonitorUrl + "/monitor/distributor/{0}";

                //Connection in Consinco
                if (connectionString != null)
                    jsonObj["ConnectionStrings"]["DefaultConnection"] = connectionString;

                //Schema in Consinco
                if (schema != null)
                    jsonObj["ConnectionStrings"]["prefixConnection"] = schema;

                //Atualiza o arquivo.
                string output = JsonConvert.SerializeObject(jsonObj, Newtonsoft.Json.Formatting.Indented);
                // The whole file is replaced with the indented serialisation.
                File.WriteAllText(path, output);
            }
        }
    }
}
