using System;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Garrodex.MaxDb.Vss.Security
{
    [SupportedOSPlatform("windows")]
    public static class X509Generation
    {

        public static X509Certificate2 GenerateCertificate(string subjectName)
        {
            // The subject name is used as given, without escaping; a comma or equals sign in it
            // changes the parsed distinguished name.
            var distinguishedName = "CN=" + subjectName;
            // create the key inside the Cng key storage
            var rsaKey = CreateCngKey(distinguishedName);
            {
                // Basic constraints are marked critical and not a CA, so the certificate cannot
                // sign other certificates.
                var certReq = new CertificateRequest(distinguishedName,
                    rsaKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
                {
                    CertificateExtensions =
                    {
                        new X509BasicConstraintsExtension(false, false, 0, true)
                    }
                };
                // The authority key identifier is taken from the subject key identifier, since the
                // certificate signs itself.
                var skid = new X509SubjectKeyIdentifierExtension(new PublicKey(rsaKey), false);
                var akid = X509AuthorityKeyIdentifierExtension.CreateFromSubjectKeyIdentifier(skid);
                certReq.CertificateExtensions.Add(skid);
                certReq.CertificateExtensions.Add(akid);

                // Validity starts one day in the past to allow for clock skew, and 10950 days is
                // about 30 years.
                var pcert = certReq.CreateSelfSigned(DateTimeOffset.UtcNow.Subtract(TimeSpan.FromDays(1)),
                    DateTimeOffset.UtcNow.AddDays(10950));
                pcert.FriendlyName = subjectName;

                return pcert;
            }
        }

        /// <summary>
        /// Create the CSP key inside the Cng key storage
        /// </summary>
        private static RSACng CreateCngKey(string keyName, int keyLength = 2048)
        {
            // The persisted key is named after the distinguished name and stored as a machine key;
            // a key left under that name by an earlier certificate of the subject is replaced.
            var cngKey = CngKey.Create(CngAlgorithm.Rsa, keyName,
                new CngKeyCreationParameters()
                {
                    KeyCreationOptions = CngKeyCreationOptions.MachineKey | CngKeyCreationOptions.OverwriteExistingKey,
                    ExportPolicy = CngExportPolicies.None,
                    Parameters =
                    {
                        new CngProperty("Length", BitConverter.GetBytes(keyLength), CngPropertyOptions.None)
                    }
                });

            try
            {
                // RSACng keeps its own handle to the key, so the CngKey passed in can be disposed
                // here.
                return new RSACng(cngKey);
            }
            finally
            {
                cngKey?.Dispose();
            }
        }
    }
}
