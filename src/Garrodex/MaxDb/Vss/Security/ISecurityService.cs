/*
 * Contract for looking up an X509 service certificate by subject name.
 */
using System.Security.Cryptography.X509Certificates;

namespace Garrodex.MaxDb.Vss.Security
{
    public interface ISecurityService
    {
        X509Certificate2 GetServiceCertificate(string subjectName);
    }
}
