namespace Jaldevio.Hospitality.Core;

/// <summary>Encrypts and decrypts secrets at rest — the store DPAPI-encrypts on Windows, so a copied
/// database file is useless off that machine, and passthrough where DPAPI is unavailable.</summary>
public interface ISecretProtector
{
    /// <summary>
    /// Callers store only the protected text; Unprotect must accept exactly what Protect returned
    /// on the same machine.
    /// </summary>
    string Protect(string plain);
    string Unprotect(string protectedText);
}
