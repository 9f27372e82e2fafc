// Exemplo (README): faz a parte do Windows Installer e nada mais: cria o Installer das acoes personalizadas,
// poe os pares nome=valor da linha de comando em Context.Parameters e chama Install ou Uninstall.
// Com "settings", roda a biblioteca de configuracoes do monitor a partir da pasta MonitorSettings da instalacao.
//   mono instalador-exemplo.exe install targetdir=/pasta/ distributorkey=CHAVE typesid=1 dbhost=... dbport=... dbsid=... dbuser=... dbpwd=... dbschema=...
//   mono instalador-exemplo.exe uninstall targetdir=/pasta/
//   mono instalador-exemplo.exe settings [conexao chaveGateway chaveMonitor [schema urlGateway urlMonitor]]
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using tortador.distributor.installer.consinco.customactions;
using tortador.distributor.monitor.business;

public static class Program
{
    public static int Main(string[] args)
    {
        if (args[0] == "settings")
        {
            Settings(args);
            return 0;
        }

        var installer = new InstallerCustomActions { Context = new InstallContext() };
        for (int i = 1; i < args.Length; i++)
        {
            int igual = args[i].IndexOf('=');
            installer.Context.Parameters[args[i].Substring(0, igual)] = args[i].Substring(igual + 1);
        }
        try
        {
            if (args[0] == "install")
                installer.Install(new Hashtable());
            else
                installer.Uninstall(null);
            Console.WriteLine(args[0] + ": OK");
            return 0;
        }
        catch (InstallException ex)
        {
            Console.Error.WriteLine(args[0] + ": " + ex.Message);
            return 1;
        }
    }

    private static void Settings(string[] args)
    {
        var settings = new FileSettingsBusiness();
        Console.WriteLine($"DistributorCode={settings.DistributorCode}\nConnectionString={settings.ConnectionString}\nFunctionKeyGateway={settings.FunctionKeyGateway}\n" +
            $"ApiGateway={settings.ApiGateway}\nFunctionKeyMonitor={settings.FunctionKeyMonitor}\nApiMonitor={settings.ApiMonitor}\nSchema={settings.Schema}");
        if (args.Length == 4)
            settings.UpdateSettings(args[1], args[2], args[3]);
        else if (args.Length == 7)
            settings.UpdateSettings(args[1], args[2], args[3], args[4], args[5], args[6]);
        else
            return;

        string raiz = AppDomain.CurrentDomain.BaseDirectory + "../";
        foreach (string arquivo in new[] { "MonitorService/.config", "IntegradoraWinthor/IntegradoraTorderexWinthor.Service.exe.config", "IntegradoraConsinco/appsettings.json" })
            if (File.Exists(raiz + arquivo))
                Console.WriteLine("== " + arquivo + "\n" + File.ReadAllText(raiz + arquivo));
    }
}
