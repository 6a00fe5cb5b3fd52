/*
 * Converts in both directions between a username with a SecureString password and the plain-string
 * UnsecureCredentialsSettings form.
 */
using System.Runtime.InteropServices;
using System.Security;

namespace Garrodex.MaxDb.Vss;

public class Credentials
{
    public required string Username { get; set; }
    public required SecureString Password { get; set; }


    public UnsecureCredentialsSettings ExportedUnsecuredSettings()
    {
        // The BSTR is an unmanaged copy of the password, and the finally block frees it even when
        // building the result throws.
        var securePasswordPtr = Marshal.SecureStringToBSTR(Password);
        try{
            return new UnsecureCredentialsSettings
            {
                Username = Username,
                Password = Marshal.PtrToStringBSTR(securePasswordPtr)
            };
            
        }
        finally{
            Marshal.FreeBSTR(securePasswordPtr);
        }
    }

    public void ImportUnsecureSettings(UnsecureCredentialsSettings unsecureSettings)
    {
        Password = new SecureString();
        var password = unsecureSettings.Password ?? "";
        foreach (var c in password)
        {
            Password.AppendChar(c);
        }
        // Once the password is read-only, appending to it throws, so it must be fully built first.
        // A null imported password becomes an empty one.
        Password.MakeReadOnly();
        Username = unsecureSettings.Username ?? "";
    }
}
