/*
 * Wraps Windows data protection through ProtectedData with no extra entropy: data is protected
 * only under machine scope, while unprotection accepts machine scope or the current user's scope.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace PVZScannerBridge;

[SupportedOSPlatform("windows")]
internal sealed class WindowsLicenseStateProtection : ILicenseStateProtection
{
    public byte[] ProtectMachine(byte[] data) =>
        ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);

    public byte[] UnprotectMachine(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.LocalMachine);

    public byte[] UnprotectCurrentUser(byte[] data) =>
        ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
