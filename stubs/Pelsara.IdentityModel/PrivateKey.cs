// Replaces the Pelsara.IdentityModel package (a stand-in written for this repo).
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;

namespace Pelsara.IdentityModel.Clients.Internal;

public static class PrivateKey
{
    /// <summary>Reads an RSA private key from PEM; throws on anything else.</summary>
    public static RSA ReadString(string pem)
    {
        var rsa = RSA.Create();
        try
        {
            rsa.ImportFromPem(pem);
            return rsa;
        }
        catch
        {
            rsa.Dispose();
            throw;
        }
    }

    /// <summary>The key as PKCS#1 PEM in a read-only SecureString.</summary>
    public static SecureString ToSecureString(RSA key)
    {
        var secure = new SecureString();
        foreach (var c in key.ExportRSAPrivateKeyPem()) secure.AppendChar(c);
        secure.MakeReadOnly();
        return secure;
    }

    /// <summary>The PEM text held in a SecureString.</summary>
    public static string ToPem(SecureString key)
    {
        var ptr = Marshal.SecureStringToGlobalAllocUnicode(key);
        try { return Marshal.PtrToStringUni(ptr, key.Length); }
        finally { Marshal.ZeroFreeGlobalAllocUnicode(ptr); }
    }
}
