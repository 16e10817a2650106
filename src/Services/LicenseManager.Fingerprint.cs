using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace TaldeBex.Services
{
    public sealed partial class LicenseManager
    {
        // No initializer on purpose: the order of static initializers across partial files is
        // unspecified, and Instance's constructor already asks for the fingerprint.
        private static string? _hardwareFingerprint;

        /// <summary>
        /// Hardware ID of this machine, for example 3F2A-9C01-77DE-B450. It keys the state file's
        /// entropy and HMAC and is bound in certificates, so it must not change between runs or
        /// versions. Computed once and cached; never blank and never throws.
        /// </summary>
        public static string GetHardwareFingerprint()
        {
            return LazyInitializer.EnsureInitialized(ref _hardwareFingerprint, ComputeHardwareFingerprint);
        }

        private static string ComputeHardwareFingerprint()
        {
            // The MachineGuid Windows writes at setup is the machine's own identity. Where it
            // cannot be read (no registry, policy), the OS machine-id files and finally the
            // machine name stand in: each is just as stable on that machine.
            string identity = ReadWindowsMachineGuid()
                ?? ReadFirstLine("/etc/machine-id")
                ?? ReadFirstLine("/var/lib/dbus/machine-id")
                ?? "HOST:" + Environment.MachineName;

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes("AURADROP-HWID-V1|" + identity.Trim().ToUpperInvariant()));
            string hex = Convert.ToHexString(hash, 0, 8);
            return $"{hex[..4]}-{hex[4..8]}-{hex[8..12]}-{hex[12..16]}";
        }

        private static string? ReadWindowsMachineGuid()
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                // The 64-bit view is opened explicitly: a 32-bit process would otherwise land in
                // WOW6432Node, which holds no MachineGuid.
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using RegistryKey? key = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
                string? guid = key?.GetValue("MachineGuid") as string;
                return string.IsNullOrWhiteSpace(guid) ? null : guid;
            }
            catch
            {
                return null;
            }
        }

        private static string? ReadFirstLine(string path)
        {
            try
            {
                string? line = File.Exists(path) ? File.ReadLines(path).FirstOrDefault()?.Trim() : null;
                return string.IsNullOrWhiteSpace(line) ? null : line;
            }
            catch
            {
                return null;
            }
        }
    }
}
