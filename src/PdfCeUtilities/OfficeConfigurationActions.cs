/*
 * Custom actions around the Office DCOM setup for the service account. One checks the entered
 * credentials, two entry points (immediate and deferred) apply the configuration through a shared
 * helper, and two more roll it back or reset it. Apply and rollback share a fixed folder under the
 * temp path that holds rollback data: apply creates it and deletes it after success, while
 * rollback reads it and then deletes it. The account name "LocalSystem" gets special handling in
 * both the check and the apply path.
 */
using Evviria.OfficeConfig;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.IO;
using System.Security.Principal;

namespace PdfCeUtilities
{
    public class OfficeConfigurationActions
    {
        private const string TEMP_ROLLBACK_FOLDER = "__off_conf_rlbck";

        [CustomAction]
        public static ActionResult CheckPdfcAccountSettings(Session session)
        {
            try
            {
                string account = session["PDFC_SERVICE_ACCOUNT"];

                // LocalSystem needs no password, so it is accepted without calling
                // CheckCredentials.
                if (account == "LocalSystem")
                {
                    session["PDFC_SERVICE_ACCOUNT_VALID"] = "1";
                }
                else
                {                    
                    string domain = session["PDFC_SERVICE_DOMAIN"];
                    string password = session["PDFC_SERVICE_PASSWORD"];

                    if (!OfficeConfiguration.CheckCredentials(account, domain, password, msg => session.Log(msg)))
                    {
                        session["PDFC_SERVICE_ACCOUNT_VALID"] = "0";
                    }
                    else
                    {
                        session["PDFC_SERVICE_ACCOUNT_VALID"] = "1";
                    }
                }
            }
            catch
            {
                session["PDFC_SERVICE_ACCOUNT_VALID"] = "0";
            }

            return ActionResult.Success;
        }

        /// <summary>
        /// Apply and rollback both derive the folder here, so they find the same data as long as
        /// they see the same temp path.
        /// </summary>
        static string GetOfficeConfigRollbackFolder()
        {
            return Path.Combine(Path.GetTempPath(), TEMP_ROLLBACK_FOLDER);
        }

        [CustomAction]
        public static ActionResult ApplyOfficeDcomConfigurationImmediate(Session session)
        {
            session.Log("This is ApplyOfficeDcomConfigurationImmediate");

            // Immediate execution can read session properties directly.
            return ApplyOfficeDcomConfiguration(
                session,
                account: session["PDFC_SERVICE_ACCOUNT"],
                domain: session["PDFC_SERVICE_DOMAIN"],
                password: session["PDFC_SERVICE_PASSWORD"],
                officeFailedMsg: session["OFFICE_DCOM_FAIL_MSG"]);
        }

        [CustomAction]
        public static ActionResult ApplyOfficeDcomConfigurationDeferred(Session session)
        {
            session.Log("This is ApplyOfficeDcomConfigurationDeferred");

            // Deferred actions cannot read session properties, so the values arrive packed in
            // CustomActionData, whose keys must match the ones read here.
            CustomActionData data = session.CustomActionData;

            return ApplyOfficeDcomConfiguration(
                session,
                account: data["PDFC_SERVICE_ACCOUNT"],
                domain: data["PDFC_SERVICE_DOMAIN"],
                password: data["PDFC_SERVICE_PASSWORD"],
                officeFailedMsg: data["OFFICE_DCOM_FAIL_MSG"]);
        }

        static ActionResult ApplyOfficeDcomConfiguration(Session session, string account, string domain, string password,
            string officeFailedMsg)
        {
            session.Log("Applying Office DCOM Configuration");

            try
            {
                string rollbackFolder = GetOfficeConfigRollbackFolder();

                // The folder is created before configuring so it can be passed as the rollback
                // location. It is removed only after success, which leaves it in place for
                // RollbackOfficeDcomConfiguration when configuration fails.
                Directory.CreateDirectory(rollbackFolder);

                if (account == "LocalSystem")
                {
                    // Translating the well-known SID gives the localized account name. On an
                    // English system "NT AUTHORITY\SYSTEM" splits into domain "NT AUTHORITY" and
                    // account "SYSTEM".
                    string[] localSystemAccountName = (new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null).Translate(typeof(NTAccount)) as NTAccount).Value.Split('\\');
                    domain = localSystemAccountName[0];
                    account = localSystemAccountName[1];
                    password = string.Empty; // must be set because here it contains the password for LocalSystem
                }

                OfficeConfiguration.ConfigureOfficeForAutomation(account, domain, password, rollbackFolder, 
                    msg => session.Log(msg));

                Directory.Delete(rollbackFolder, true);
            }
            catch (Exception ex)
            {
                session.Log($"Error applying Office DCOM configuration for {domain}\\{account}: {Environment.NewLine}{ex.Message}");

                // The text from OFFICE_DCOM_FAIL_MSG is shown as an error message before Failure
                // is returned.
                Record record = new Record();
                record.FormatString = officeFailedMsg;
                session.Message(InstallMessage.Error, record);

                return ActionResult.Failure;
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult RollbackOfficeDcomConfiguration(Session session)
        {
            try
            {
                string rollbackFolder = GetOfficeConfigRollbackFolder();

                // Errors here, including a missing folder, are only logged, and rollback always
                // reports Success.
                OfficeConfiguration.RollBackChanges(rollbackFolder);

                Directory.Delete(rollbackFolder, true);
            }
            catch (Exception ex)
            {
                session.Log($"Error rolling back Office DCOM configuration: {ex.Message}");
            }

            return ActionResult.Success;
        }

        [CustomAction]
        public static ActionResult ResetOfficeDcomConfiguration(Session session)
        {
            try
            {
                // Errors use the same log-only handling as rollback.
                OfficeConfiguration.ResetOfficeConfiguration(msg => session.Log(msg), "");
            }
            catch (Exception ex)
            {
                session.Log($"Error resetting Office DCOM configuration: {ex.Message}");
            }

            return ActionResult.Success;
        }
    }
}
