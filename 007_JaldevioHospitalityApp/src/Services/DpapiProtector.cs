using System.Security.Cryptography;
using System.Text;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.App.Services;

/// <summary>
/// Protects a secret without anyone typing anything on the till: it is
/// protected for THIS Windows user on THIS computer.
/// </summary>
public sealed class DpapiProtector : ISecretProtector
{
    /// <summary>
    /// Extra entropy; changing this string makes every secret already protected impossible to
    /// unprotect.
    /// </summary>
    private static readonly byte[] Extra = Encoding.UTF8.GetBytes("Jaldevio.Hospitality.v1");

    /// <summary>
    /// Only this Windows user on this computer can unprotect the result; copied to another machine,
    /// it cannot be read.
    /// </summary>
    public string Protect(string plain) =>
        Convert.ToBase64String(ProtectedData.Protect(
            Encoding.UTF8.GetBytes(plain), Extra, DataProtectionScope.CurrentUser));

    public string Unprotect(string protectedText) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(
            Convert.FromBase64String(protectedText), Extra, DataProtectionScope.CurrentUser));
}
