/*
 * Checks before install that two root certificates are present in the certificate stores. Each is
 * looked up by serial number across every store location and four stores. The first missing one
 * sets CERTS_INSTALLED to "0", shows the CERTCHECKFAILWARNMSG text with a warning icon and fails
 * the action. Finding all of them sets CERTS_INSTALLED to "1".
 */
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace PdfcUtilities
{
    public class CheckCertsActions
    {
        private const int MB_ICONWARNING = 0x30;

        /// <summary>
        /// Maps a display name, used only in log lines, to the hex serial number that is actually
        /// searched for.
        /// </summary>
        static Dictionary<string, string> neededCerts = new Dictionary<string, string>
        {
            { "DigiCert Trusted Root G4", "059b1b579e8e2132e23907bda777755c" },
            { "DigiCert Assured ID Root CA", "0CE7E0E517D846FE8FE560FC1BF03039" }
        };

        [CustomAction]
        public static ActionResult CheckCertificates(Session session)
        {
            string missingCertMsg = session["CERTCHECKFAILWARNMSG"];
            
            session.Log("Checking if neccessary certificates are installed.");

            foreach (KeyValuePair<string, string> keyValuePair in neededCerts)
            {
                if (!FindCert(keyValuePair))
                {
                    session.Log($"Certificate check failed: '{keyValuePair.Key}' is not installed.");
                    session["CERTS_INSTALLED"] = "0";

                    Record record = new Record();
                    record.FormatString = missingCertMsg;
                    // MB_ICONWARNING (0x30) is OR'd into the message type so the error dialog
                    // shows a warning icon.
                    session.Message(InstallMessage.Error | (InstallMessage)MB_ICONWARNING, record);

                    return ActionResult.Failure;
                }
                else
                {
                    session.Log($"Cert {keyValuePair.Key} found.");
                }
            }

            session["CERTS_INSTALLED"] = "1";
            session.Log("Certificate check succeeded");

            return ActionResult.Success;
        }

        /// <summary>
        /// Returns true at the first store that holds a certificate with the given serial number.
        /// It searches every StoreLocation value (current user and local machine) and, in each, the
        /// AuthRoot, Root, CertificateAuthority and My stores. validOnly is false, so matches count
        /// without chain validation. A store whose search throws is skipped.
        /// </summary>
        public static bool FindCert(KeyValuePair<string, string> cert)
        {
            StoreName[] storenames = { StoreName.AuthRoot, StoreName.Root, StoreName.CertificateAuthority, StoreName.My };
            foreach (StoreLocation storeLocation in Enum.GetValues(typeof(StoreLocation)))
            {
                foreach (StoreName storeName in storenames)
                {
                    X509Store x509Store = new X509Store(storeName, storeLocation);
                    x509Store.Open(OpenFlags.ReadOnly);
                    try
                    {
                        if (x509Store.Certificates.Find(X509FindType.FindBySerialNumber, cert.Value, false).Count >= 1)
                        {
                            x509Store.Close();
                            return true;
                        }
                    }
                    catch (Exception)
                    { // ignore: file not found or insufficient privileges 
                    }
                    x509Store.Close();
                }
            }
            return false;
        }
    }
}
