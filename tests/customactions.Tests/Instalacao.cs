/*
 * Builds throwaway installation folders and drives the installer code against local services: an
 * HTTP server on port 5080 that records each request it receives, and the service-state file named
 * by SC_STATE. Nova lays out a fresh folder, Validada then runs the unzip and distributor checks
 * through the static fields of BusinessCustomActions, and Installer fills an InstallContext with
 * the same parameters the real setup passes. Because those static fields are shared by every test,
 * parallel test runs are switched off for the assembly.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using Newtonsoft.Json.Linq;
using tortador.distributor.installer.consinco.customactions;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace customactions.Tests;

// Pastas de instalacao para os testes, e os stand-ins que scripts/test.sh sobe (gateway, powershell.exe, sc.exe, PostgreSQL)
public static class Instalacao
{
    public static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    /// <summary>
    /// Tests read this file through Servicos and also write service names into it themselves to set
    /// up a starting state.
    /// </summary>
    public static readonly string EstadoSc = Base + "sc-servicos";
    private static readonly HttpClient torderex = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:5080/") };

    /// <summary>
    /// Runs before any member is used, so SC_STATE already names the state file by the time code
    /// under test looks it up.
    /// </summary>
    static Instalacao() => Environment.SetEnvironmentVariable("SC_STATE", EstadoSc);

    [DllImport("libc")]
    private static extern int symlink(string alvo, string link);

    // Uma pasta como o pacote a deixa: MonitorService/.config, customactions/Service.zip e customactions/database.zip
    public static string Nova()
    {
        // A GUID in "N" format (32 hex digits, no hyphens) keeps every folder unique, and the
        // trailing "/" lets callers append names with plain string concatenation.
        string pasta = Path.Combine(Path.GetTempPath(), "instalacao-" + Guid.NewGuid().ToString("N")) + "/";
        Directory.CreateDirectory(pasta + "MonitorService");
        Directory.CreateDirectory(pasta + "customactions");
        File.Copy(Base + ".config", pasta + "MonitorService/.config");
        Zip(pasta + "customactions/Service.zip", "appsettings.json");
        Zip(pasta + "customactions/database.zip", "installBDConsinco.ps1", "schema.sql");
        // On Linux a backslash is an ordinary file-name character, so a path built as
        // "…customactions\" would name a different entry; this relative link makes that name
        // resolve to the sibling customactions folder.
        symlink("customactions", pasta + "customactions\\");
        return pasta;
    }

    private static void Zip(string zip, params string[] arquivos)
    {
        // Each file is read from the test output folder and stored at the archive root under its
        // bare name; disposing the archive writes it to disk.
        using (var pacote = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (string arquivo in arquivos)
                pacote.CreateEntryFromFile(Base + arquivo, arquivo);
    }

    // Uma pasta nova, descompactada e validada para o distribuidor DIST001 que o gateway conhece
    public static string Validada()
    {
        // The directory and key have to be set before UnZip and DistributorValidation, which read
        // them from these static fields.
        BusinessCustomActions.directory = Nova();
        BusinessCustomActions.keyDistributor = "DIST001";
        BusinessCustomActions.UnZip();
        BusinessCustomActions.DistributorValidation();
        return BusinessCustomActions.directory;
    }

    public static InstallerCustomActions Installer(string pasta, string chave = "DIST001")
    {
        // Parameter keys are the lowercase names the installer reads from Context.Parameters; the
        // database values match the local PostgreSQL on port 5433.
        var installer = new InstallerCustomActions { Context = new InstallContext() };
        var parametros = new Dictionary<string, string>
        {
            ["targetdir"] = pasta, ["distributorkey"] = chave, ["typesid"] = "1", ["dbhost"] = "127.0.0.1", ["dbport"] = "5433",
            ["dbsid"] = "consinco_instalacao", ["dbuser"] = "postgres", ["dbpwd"] = "consinco", ["dbschema"] = "CONSINCO"
        };
        foreach (var parametro in parametros)
            installer.Context.Parameters[parametro.Key] = parametro.Value;
        return installer;
    }

    /// <summary>
    /// The empty Hashtable is passed as the saved state that Install expects.
    /// </summary>
    public static void Instala(string pasta, string chave) => Installer(pasta, chave).Install(new Hashtable());

    /// <summary>
    /// A missing state file counts as no services, so deleting it resets the count to zero.
    /// </summary>
    public static List<string> Servicos() => File.Exists(EstadoSc) ? File.ReadAllLines(EstadoSc).ToList() : new List<string>();

    /// <summary>
    /// Clears the requests the server has recorded; EnsureSuccessStatusCode throws on any non-2xx
    /// reply, so a failed reset stops the test.
    /// </summary>
    public static void Limpa() => torderex.DeleteAsync("recorded").Result.EnsureSuccessStatusCode();

    // POST e PATCH que chegaram ao gateway numa rota que termina com a dada
    public static List<JObject> Gravados(string rota) =>
        JArray.Parse(torderex.GetStringAsync("recorded").Result).Cast<JObject>().Where(g => ((string)g["rota"]).EndsWith(rota)).ToList();

    public static void Espera(Func<bool> condicao)
    {
        // Polls at most 50 times at 200 ms, about 10 seconds in total, and the assert checks once
        // more so a condition that is still false fails the test.
        for (int i = 0; i < 50 && !condicao(); i++)
            Thread.Sleep(200);
        Assert.True(condicao());
    }
}
