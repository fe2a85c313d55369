/*
 * Builds a per-machine identifier by joining a system UUID, a baseboard serial, a processor ID and
 * the registry MachineGuid with '|' separators, hashing the UTF-8 text with SHA-256, and returning
 * the 64-character lowercase hex digest. GetHwid caches the digest in a static field behind a
 * double-checked lock, so the WMI and registry reads run only until a digest has been stored. Each
 * reader catches its own errors and returns an empty string, so one failing source leaves its slot
 * empty instead of aborting the whole identifier.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PELRALIX.Client.Sdk.Hardware
{
    public static class PelralixHwidProvider
    {
        public const string CurrentVersion = "hwid_v1";
        /// <summary>
        /// Null until the first GetHwid call completes, then holds the hex digest that every later
        /// call returns.
        /// </summary>
        private static string _cachedHwid;
        private static readonly object _lock = new object();

        /// <summary>
        /// Donanım kimliğini sistem UUID, anakart seri numarası, işlemci kimliği ve makine GUID kompozisyonu ile deterministik olarak üretir (Hwid_v1).
        /// </summary>
        public static string GetHwid()
        {
            // This fast path skips the lock. The same check is repeated inside the lock so that
            // two threads racing on the first call compute and store the digest only once.
            if (!string.IsNullOrEmpty(_cachedHwid)) return _cachedHwid;

            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cachedHwid)) return _cachedHwid;

                var sb = new StringBuilder();
                // The append order and the separators are part of the hashed text, so reordering
                // these calls changes every machine's identifier.
                sb.Append(GetWmiValue("Win32_ComputerSystemProduct", "UUID"));
                sb.Append('|');
                sb.Append(GetWmiValue("Win32_BaseBoard", "SerialNumber"));
                sb.Append('|');
                sb.Append(GetWmiValue("Win32_Processor", "ProcessorId"));
                sb.Append('|');
                sb.Append(GetRegistryMachineGuid());

                // Hiçbir donanım değeri okunamazsa yedek çözüm sistem sürücüsü bilgisi
                if (sb.Length < 10)
                {
                    // With every source empty the text is just the three separators, length 3, so
                    // the drive-based value is appended. Sources that add up to seven or more
                    // characters skip this fallback.
                    sb.Append(GetSystemDriveSerial());
                }

                using (SHA256 sha256 = SHA256.Create())
                {
                    // Changing any one source value, even by a single character, produces a
                    // completely different digest.
                    byte[] hashBytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString()));
                    var resBuilder = new StringBuilder(hashBytes.Length * 2);
                    for (int i = 0; i < hashBytes.Length; i++)
                        resBuilder.Append(hashBytes[i].ToString("x2"));

                    _cachedHwid = resBuilder.ToString();
                }

                return _cachedHwid;
            }
        }

        /// <summary>
        /// Runs a WMI query for one property and returns the first trimmed value that is non-empty
        /// and not "None", "Default string" or "To be filled by O.E.M." (compared ignoring case).
        /// It returns an empty string when nothing matches or any exception occurs.
        /// </summary>
        private static string GetWmiValue(string wmiClass, string propertyName)
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        string val = queryObj[propertyName]?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(val) && !val.Equals("None", StringComparison.OrdinalIgnoreCase) && 
                            !val.Equals("Default string", StringComparison.OrdinalIgnoreCase) && 
                            !val.Equals("To be filled by O.E.M.", StringComparison.OrdinalIgnoreCase))
                        {
                            return val;
                        }
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        private static string GetRegistryMachineGuid()
        {
            try
            {
                // A missing key or a blank MachineGuid value gives an empty string, the same
                // result as an exception.
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        string guid = key.GetValue("MachineGuid")?.ToString()?.Trim();
                        if (!string.IsNullOrEmpty(guid))
                        {
                            return guid;
                        }
                    }
                }
            }
            catch { }
            return string.Empty;
        }

        private static string GetSystemDriveSerial()
        {
            try
            {
                // Takes the root of the system folder path, or C:\ when GetPathRoot returns null,
                // and joins the volume label with the drive's total size in bytes.
                var sysDrive = new System.IO.DriveInfo(System.IO.Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System)) ?? "C:\\");
                string volLabel = sysDrive.VolumeLabel;
                long totalSize = sysDrive.TotalSize;
                return volLabel + totalSize.ToString();
            }
            catch
            {
                // If the drive cannot be read, the machine name and user name are used instead, so
                // this fallback differs between users of the same machine.
                return Environment.MachineName + Environment.UserName;
            }
        }
    }
}
