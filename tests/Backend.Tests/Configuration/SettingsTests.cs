/*
 * Unit tests for four separate pieces: the indented settings dump, Credentials export and import,
 * License text parsing, and SecurityService's choice of a service certificate. Each test builds
 * its own objects. The certificate test is the only one that touches shared state: it adds its
 * certificates to the current user's personal store and removes them again in a finally block.
 */
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Garrodex.MaxDb.Vss;
using Garrodex.MaxDb.Vss.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace Backend.Tests.Configuration;

public class SettingsTests
{
    [Fact]
    public void DumpSettingsWritesTopLevelAndNestedSections()
    {
        var settings = new WriterSettings
        {
            MediaName = "M1",
            LogSettings = new LogSettings { MediaName = "LOG1" },
            SessionLogSettings = new SessionLogSettings { MaxFiles = 5 }
        };
        var sb = new StringBuilder();

        settings.DumpSettings(sb);

        // Each nesting level adds one leading dot. Top-level settings get one dot and the
        // LogSettings and SessionLogSettings members get two.
        var lines = sb.ToString().Split(Environment.NewLine);
        Assert.Contains(".MediaName: M1", lines);
        Assert.Contains("..MediaName: LOG1", lines);
        Assert.Contains("..MaxFiles: 5", lines);
        // CleanupTime was never set, so it is dumped as 0. The expected text has a space before
        // its colon, so the test pins that exact spelling.
        Assert.Contains("..CleanupTime : 0", lines);
    }

    [Fact]
    public void CredentialsExportAndImportKeepUserAndPassword()
    {
        var password = new SecureString();
        foreach (var c in "pa55") password.AppendChar(c);
        var exported = new Credentials { Username = "dbm", Password = password }.ExportedUnsecuredSettings();

        // The target starts with an empty user and password, so the assertions can only pass if
        // the import writes both.
        var imported = new Credentials { Username = "", Password = new SecureString() };
        imported.ImportUnsecureSettings(exported);

        Assert.Equal(("dbm", "pa55"), (exported.Username, exported.Password));
        Assert.Equal("pa55", imported.ExportedUnsecuredSettings().Password);
        // After the import the password SecureString must be made read-only.
        Assert.True(imported.Password.IsReadOnly());
    }

    [Fact]
    public void LicenseParsesPropertiesStripsQuotesAndSkipsBadLines()
    {
        // Quotes around keys and values are stripped. The line broken line has no equals sign and
        // is skipped. The line Identifier=a=b is expected not to set an identifier. The expiration
        // value is eight digits read as year, month and day.
        var license = new License([1], "\"Edition\"=\"Pro\"\nCustomerNo=42\nbroken line\nIdentifier=a=b\nExpirationDate=20270131");

        Assert.False(license.Empty);
        Assert.Equal("Pro", license.Edition);
        Assert.Equal("42", license.CustomerNo);
        Assert.False(license.HasIdentifier);
        Assert.Equal(new DateTime(2027, 1, 31), license.ExpirationDate);
        // Text holding only whitespace gives an empty license.
        Assert.True(new License([1], " ").Empty);
    }

    [Fact]
    public void SecurityServicePicksValidCertificateWithKeyThatExpiresLast()
    {
        // A unique subject per run means that only the certificates made here match the lookup.
        var subject = "backend-test-" + Guid.NewGuid().ToString("N");
        var now = DateTimeOffset.Now;
        X509Certificate2 Make(int fromDays, int toDays)
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + subject, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return X509CertificateLoader.LoadPkcs12(request.CreateSelfSigned(now.AddDays(fromDays), now.AddDays(toDays)).Export(X509ContentType.Pfx), null);
        }

        var expected = Make(-1, 200);
        // The candidates are: one valid now that expires at day 100; the expected one, valid now
        // and expiring at day 200; one not valid until tomorrow; and a public-only copy without a
        // private key that expires at day 800. Only the expected one is currently valid, has a key
        // and expires last among such candidates.
        var certificates = new[]
        {
            Make(-1, 100), expected, Make(1, 900),
            X509CertificateLoader.LoadCertificate(Make(-1, 800).Export(X509ContentType.Cert))
        };
        // The parameterless X509Store opens the current user's personal store.
        using var store = new X509Store();
        store.Open(OpenFlags.ReadWrite);
        foreach (var certificate in certificates) store.Add(certificate);
        try
        {
            var found = new SecurityService(NullLogger.Instance).GetServiceCertificate(subject);

            Assert.Equal(expected.Thumbprint, found.Thumbprint);
        }
        finally
        {
            foreach (var certificate in certificates) store.Remove(certificate);
        }
    }
}
