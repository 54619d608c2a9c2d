/*
 * Client-side license outcomes that LicenseClientStateResolver maps validation results onto.
 */
namespace PaymentClient.CSharp;

public enum LicenseClientState
{
    Active = 0,
    Invalid = 1,
    Expired = 2,
    Revoked = 3,
    DeviceMismatch = 4,
    SkuInsufficient = 5
}
