/*
 * Maps a license validation result to a LicenseClientState and a user-facing message. Only Valid
 * yields Active; otherwise Status and case-insensitive Chinese or English substrings of Reason are
 * tested in a fixed order, and no match means Invalid.
 */
using PaymentService.Contracts.Licenses;

namespace PaymentClient.CSharp;

public static class LicenseClientStateResolver
{
    public static LicenseClientState Resolve(ValidateLicenseResult result)
    {
        if (result.Valid)
        {
            return LicenseClientState.Active;
        }

        // The first match wins, so a Reason that mentions both expiry and a device yields Expired,
        // not DeviceMismatch.
        if (string.Equals(result.Status, "Expired", StringComparison.OrdinalIgnoreCase) ||
            Contains(result.Reason, "过期") ||
            Contains(result.Reason, "expired"))
        {
            return LicenseClientState.Expired;
        }

        if (string.Equals(result.Status, "Revoked", StringComparison.OrdinalIgnoreCase) ||
            Contains(result.Reason, "吊销") ||
            Contains(result.Reason, "revoked"))
        {
            return LicenseClientState.Revoked;
        }

        if (Contains(result.Reason, "设备") ||
            Contains(result.Reason, "绑定") ||
            Contains(result.Reason, "device"))
        {
            return LicenseClientState.DeviceMismatch;
        }

        // Any required SKU code or access level marks a tier shortfall, even when Reason is empty.
        if (!string.IsNullOrWhiteSpace(result.RequiredSkuCode) ||
            result.RequiredAccessLevel.HasValue ||
            Contains(result.Reason, "档位") ||
            Contains(result.Reason, "access"))
        {
            return LicenseClientState.SkuInsufficient;
        }

        return LicenseClientState.Invalid;
    }

    public static string BuildUserMessage(ValidateLicenseResult result)
    {
        // Only the Invalid case passes the server's Reason through; every other state gets a fixed
        // message.
        return Resolve(result) switch
        {
            LicenseClientState.Active => "授权有效。",
            LicenseClientState.Expired => "授权已过期，请续费后继续使用。",
            LicenseClientState.Revoked => "授权已被撤销，请联系管理员或重新购买。",
            LicenseClientState.DeviceMismatch => "授权设备不匹配，请换绑或重新激活。",
            LicenseClientState.SkuInsufficient => "当前授权档位不足，请升级后使用该功能。",
            _ => string.IsNullOrWhiteSpace(result.Reason) ? "授权无效。" : result.Reason
        };
    }

    private static bool Contains(string? value, string expected)
    {
        // A null value makes the comparison null >= 0, which is false, so a null Reason never
        // matches.
        return value?.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
