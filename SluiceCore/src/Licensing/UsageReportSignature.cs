/*
 * Signs a usage report: HMAC-SHA256 keyed by the shared secret over the values joined with '|',
 * as lower-case hex. The server recomputes it from the same values in the same order.
 */
using System.Security.Cryptography;
using System.Text;

namespace Sluice.Core.Licensing;

public static class UsageReportSignature
{
    public static string Compute(string secret, params string[] values) =>
        Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes(string.Join("|", values))));
}
