using System.Text;
using Jaldevio.Hospitality.Core;

namespace Jaldevio.Hospitality.Tests.Support;

/// <summary>
/// The tests' protector: the App's own is Windows DPAPI. It keeps the protected text
/// apart from the plain one, so a store that forgot to protect or unprotect is caught.
/// </summary>
public sealed class TestSecretProtector : ISecretProtector
{
    public string Protect(string plain) => "p:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(plain));

    public string Unprotect(string protectedText) => protectedText.StartsWith("p:", StringComparison.Ordinal)
        ? Encoding.UTF8.GetString(Convert.FromBase64String(protectedText[2..]))
        : throw new FormatException("Not protected by this protector.");
}
