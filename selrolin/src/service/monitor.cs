/*
 * Makes sure a separate Windows monitor service is running, at most once every five minutes.
 * StartServiceIfStopped finds the monitor's executable beside the application folder, then runs a
 * PowerShell script that finds the service by its path and starts it if it is stopped. ExecutePS
 * runs the script with the PowerShell that matches the process bitness and reports success only
 * when nothing was written to the error stream. The throttle time and a failure counter are static
 * state shared by all calls.
 */
using selrolin.model;
using Newtonsoft.Json;
using log4net;
using System.Diagnostics;
using System.Reflection;

namespace selrolin.service
{
    public static class Monitor
    {
        private static readonly ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod()!.DeclaringType!);
        private static readonly HttpClient httpClient = new HttpClient();
        /// <summary>
        /// Counts consecutive script failures from 0 up to 4. A fifth failure in a row wraps it
        /// back to 0, and a success also resets it.
        /// </summary>
        private static int _tries = 0;

        public const string FILE_MONITOR_CONFIG = ".config";

        /// <summary>
        /// Time of the last check. Null means no check has run yet in this process.
        /// </summary>
        private static DateTime? dateControl { get; set; } = null;

        public static async Task StartServiceIfStopped()
        {
            try
            {
                // Runs the check only when no check has run yet or the last one was more than five
                // minutes ago. Every other call returns at once.
                if (dateControl is null || dateControl.Value.AddMinutes(5) < DateTime.Now)
                {
                    var monitorFile = "tortador.distributor.monitor.service.exe";
                    var parentDir = Directory.GetParent(AppDomain.CurrentDomain.BaseDirectory)?.FullName;
                    // Goes up from the application base directory with GetParent twice and expects
                    // the executable in a MonitorService folder at that level.
                    var monitorPath = Path.Combine(Directory.GetParent(parentDir!)?.FullName, "MonitorService", monitorFile);

                    if (File.Exists(monitorPath))
                    {
                        // Single quotes are doubled because the path is placed inside a
                        // single-quoted PowerShell string.
                        var escapedMonitorPath = monitorPath.Replace("'", "''");
                        // The doubled braces are escapes for the C# interpolated string. The
                        // script matches the service whose registered PathName contains the path,
                        // and starts it only when its status is Stopped.
                        var psScriptMonitor =
                        $@"
                        try {{  
                            $servicePath = '{escapedMonitorPath}'
                            $serviceMonitor = (Get-WmiObject Win32_Service | Where-Object {{ $_.PathName -like ('*' + $servicePath + '*') }}).Name
                            if ($serviceMonitor) {{
                                $serviceStatus = Get-Service -Name $serviceMonitor        
                                if ($serviceStatus.Status -eq 'Stopped') {{
                                    Start-Service -Name $serviceMonitor
                                    Write-Host 'Serviço Iniciado:' $serviceMonitor
                                }} 
                            }} else {{
                                Write-Host 'Serviço não encontrado com o caminho fornecido.'
                            }}
                        }} catch {{ 
                            Write-Error ('Ocorreu um erro: ' + $_)  
                        }} finally {{ 
                            Write-Host 'Execução finalizada.'  
                        }}
                        ";

                        // Blocks until the script finishes instead of awaiting.
                        bool sucess = ExecutePS(psScriptMonitor).Result;

                        if (!sucess)
                        {
                            if (_tries <= 3)
                                _tries++;
                            else _tries = 0;

                        }
                        else _tries = 0;
                    }

                    // Set even when the executable is missing or the script failed, so the next
                    // try waits five minutes. An exception skips this line, so the next call tries
                    // again at once.
                    dateControl = DateTime.Now;
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so a monitor failure never reaches the
                // caller.
                await Polly.SendLogAsync("erro Monitor", ex);

                logger.Error("Erro ao executar o monitor: " + JsonConvert.SerializeObject(ex));

            }
        }

        /// <summary>
        /// The script goes inside a double-quoted -Command argument, with no profile loaded and
        /// execution policy bypassed for this run only.
        /// </summary>
        private static async Task<bool> ExecutePS(string psScript)
        {
            ProcessStartInfo processInfo = new ProcessStartInfo
            {
                FileName = GetPowerShell(),
                Arguments = $"-NoProfile -ExecutionPolicy Bypass -Command \"{psScript}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true
            };

            using (Process process = new Process { StartInfo = processInfo })
            {
                process.Start();

                // Standard output is read to the end before standard error, and only then does the
                // method wait for the process to exit.
                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                process.WaitForExit();

                await Polly.SendLogAsync(output, null);
                logger.Error("Script powershell executado: " + JsonConvert.SerializeObject(output));

                // Success depends only on whether anything was written to standard error. The exit
                // code is not checked, and the script's Write-Error in its catch block makes any
                // script error count as a failure.
                if (!string.IsNullOrEmpty(error))
                {
                    await Polly.SendLogAsync(error, null);

                    logger.Error("Erro ao executar o monitor: " + JsonConvert.SerializeObject(error));

                    return false;
                }

                return true;
            }
        }

        /// <summary>
        /// A 32-bit process on a 64-bit OS uses the SysWOW64 copy of PowerShell, and every other
        /// combination uses System32.
        /// </summary>
        private static string GetPowerShell()
        {
            if (Environment.Is64BitOperatingSystem && !Environment.Is64BitProcess)
                return GetPowerShell32bits();
            else
                return GetPowerShell64bits();
        }

        private static string GetPowerShell32bits()
        {
            // Tries every logical drive in the order returned and uses the first one with
            // PowerShell at the standard path. If none has it, it throws.
            var logicalDrives = Directory.GetLogicalDrives();

            foreach (string drive in logicalDrives)
            {
                if (File.Exists($"{drive}Windows\\SysWOW64\\WindowsPowerShell\\v1.0\\powershell.exe"))
                {
                    return $"{drive}Windows\\SysWOW64\\WindowsPowerShell\\v1.0\\powershell.exe";
                }
            }

            throw new Exception("Powershell não encontrado");
        }

        private static string GetPowerShell64bits()
        {
            var logicalDrives = Directory.GetLogicalDrives();

            foreach (string drive in logicalDrives)
            {
                if (File.Exists($"{drive}Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe"))
                {
                    return $"{drive}Windows\\System32\\WindowsPowerShell\\v1.0\\powershell.exe";
                }
            }

            throw new Exception("Powershell não encontrado");
        }
    }
}
