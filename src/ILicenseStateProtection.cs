/*
 * Protects and unprotects the machine licence state blob. MachineLicenseStore writes only through
 * ProtectMachine and reads through UnprotectMachine, and reads a legacy per-user blob through
 * UnprotectCurrentUser.
 */
namespace PVZScannerBridge;

internal interface ILicenseStateProtection
{
    byte[] ProtectMachine(byte[] data);
    byte[] UnprotectMachine(byte[] data);
    byte[] UnprotectCurrentUser(byte[] data);
}
