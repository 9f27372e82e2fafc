/*
 * Runs the installer's custom actions. Install copies the target folder and the distributor key
 * from the installer context into static fields of BusinessCustomActions. It then calls that
 * class's steps in a fixed order: unzip, distributor and database checks, database deploy,
 * configuration, folder permissions, service creation, start of two services and version
 * recording. An exception from any step inside the try is logged and rethrown as InstallException.
 * Uninstall only sets the folder and removes the Windows services.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;

namespace tortador.distributor.installer.consinco.customactions
{
    /// <summary>
    /// Acoes personalizadas que o Windows Installer chama na instalacao e na desinstalacao.
    /// Parametros (CustomActionData): targetdir, distributorkey, typesid (1 = SID, 0 = Service Name), dbhost, dbport, dbsid, dbuser, dbpwd, dbschema
    /// </summary>
    [RunInstaller(true)]
    public class InstallerCustomActions : Installer
    {
        public override void Install(IDictionary stateSaver)
        {
            base.Install(stateSaver);

            // These static fields, not method arguments, carry the folder and the key to the steps
            // below, so they are set before any step runs.
            BusinessCustomActions.directory = Context.Parameters["targetdir"];
            // A missing key becomes an empty string instead of null; targetdir gets no such
            // default.
            BusinessCustomActions.keyDistributor = Context.Parameters["distributorkey"] ?? string.Empty;
            try
            {
                BusinessCustomActions.UnZip();
                BusinessCustomActions.DistributorValidation();
                // Only the exact text "1" gives true here, so "0", a missing typesid or any other
                // value gives false.
                BusinessCustomActions.DataBaseValidation(Context.Parameters["typesid"] == "1", Context.Parameters["dbhost"], Context.Parameters["dbport"],
                    Context.Parameters["dbsid"], Context.Parameters["dbuser"], Context.Parameters["dbpwd"], Context.Parameters["dbschema"]);
                // A failed privileges check stops the install with its message before
                // DeployDatabase runs.
                if (!BusinessCustomActions.DataBasePrivilegesValidation(out string mensagem))
                {
                    throw new Exception(mensagem);
                }
                BusinessCustomActions.DeployDatabase();
                BusinessCustomActions.SetConfiguration();
                BusinessCustomActions.SetPermissionsOnFolder();
                BusinessCustomActions.CreateWindowsServices();
                // Both services are started only after CreateWindowsServices and
                // SetPermissionsOnFolder have completed.
                BusinessCustomActions.WindowsServiceStart("Norvia - Monitor Consinco");
                BusinessCustomActions.WindowsServiceStart("Norvia - Integradora Consinco");
                BusinessCustomActions.SetVersion();
            }
            catch (Exception ex)
            {
                BusinessCustomActions.Log(ex);
                // Only the message goes into InstallException; the original exception and its
                // stack trace reach only Log.
                throw new InstallException(ex.Message);
            }
        }

        public override void Uninstall(IDictionary savedState)
        {
            base.Uninstall(savedState);
            BusinessCustomActions.directory = Context.Parameters["targetdir"];
            BusinessCustomActions.RemoveWindowsServices();
        }
    }
}
