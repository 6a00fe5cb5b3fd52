/*
 * Finds a certificate for a subject name in the default X509 store, or creates and stores one when
 * none fits. GetServiceCertificate keeps time-valid certificates that have a private key and at
 * least a day left, and picks the one expiring last. When none is left it uses X509Generation and
 * adds the result to the store, which is why the store is opened read-write. The finally block
 * closes the store.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Runtime.Versioning;
using Microsoft.Extensions.Logging;

namespace Garrodex.MaxDb.Vss.Security
{
    [SupportedOSPlatform("windows")]
    public class SecurityService : ISecurityService
    {
        private readonly ILogger _log;

        public SecurityService(ILogger log)
        {
            _log = log;
        }

        public X509Certificate2 GetServiceCertificate(string subjectName)
        {

            X509Certificate2 latestCert = null;
            X509Store store = null;

            try
            {
                // The parameterless constructor selects the current user's My store.
                store = new X509Store();

                store.Open(OpenFlags.ReadWrite);

                // FindBySubjectName matches substrings of the subject, and validOnly false skips
                // chain validation.
                var certCollection = store.Certificates.Find(X509FindType.FindBySubjectName, subjectName, false);

                var certsInDate = certCollection.Find(X509FindType.FindByTimeValid, DateTime.Now, false);

                foreach (var cert in certsInDate)
                {
                    if (!cert.HasPrivateKey) continue;

                    var crtExpiration = Convert.ToDateTime(cert.GetExpirationDateString());

                    var crtTimeFromNow = crtExpiration - DateTime.Now;
                    _log.LogDebug($"Found certificate {cert.Thumbprint} with {Math.Round(crtTimeFromNow.TotalDays, MidpointRounding.ToZero)} Days until expiration.");

                    // Example: a certificate expiring in 20 hours gives a span under one day and
                    // is skipped, so a nearly expired certificate is never returned.
                    if (crtTimeFromNow < new TimeSpan(1, 0, 0, 0))
                        continue;

                    if (latestCert == null)
                    {
                        latestCert = cert;
                        continue;
                    }

                    {
                        var latestExpiration = Convert.ToDateTime(latestCert.GetExpirationDateString());

                        if (crtExpiration > latestExpiration)
                        {
                            latestCert = cert;
                        }
                    }
                }

                if (latestCert != null)
                {
                    _log.LogDebug($"Found valid certificate with thumbprint {latestCert.Thumbprint}.");
                }
                else
                {
                    // Off Windows the method returns null instead of generating a certificate.
                    if (!OperatingSystem.IsWindows()) return null;
                    // if not found generate new
                    latestCert = X509Generation.GenerateCertificate(subjectName);

                    // and add the generated certificate to the store
                    store.Add(latestCert);

                }

                return latestCert;


            }
            finally
            {
                store?.Close();
            }
        }
    }
}
