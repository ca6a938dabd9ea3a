/*
 * What identifies this PC to the licence server: its name, its current hash, taken from the
 * Windows installation's machine GUID, and the legacy hash, taken from the machine name alone, that
 * older activations were registered under.
 */
using System.Security.Cryptography;
using System.Text;

namespace Sluice.Core.Licensing
{
    /// <summary>This PC as the licence server knows it.</summary>
    public sealed record MachineIdentity(string MachineName, string MachineHash, string LegacyMachineHash)
    {
        public static MachineIdentity Build()
        {
            var name = Environment.MachineName;
            string? guid = null;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                    guid = key?.GetValue("MachineGuid") as string;
                }
                catch (Exception) { /* unreadable: fall back to the name */ }
            }
            var legacy = Hash(name.ToUpperInvariant());
            return new MachineIdentity(name, guid is null ? legacy : Hash(guid.ToLowerInvariant()), legacy);
        }

        private static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>The licence server refused the request outright (400 or 404), with its own words.</summary>
    public sealed class LicenseRejectedException(int statusCode, string serverMessage)
        : Exception($"License server rejected the request ({statusCode}): {serverMessage}")
    {
        public int StatusCode { get; } = statusCode;
        public string ServerMessage { get; } = serverMessage;
    }
}
