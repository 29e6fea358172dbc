/*
 * Builds a hardware fingerprint: GetMachineHwid reads the baseboard serial, processor ID and BIOS
 * serial through WMI plus the registry MachineGuid, joins whichever are present into one labelled
 * string, and ComputeSha256 hashes it into 64 lowercase hex characters. A source that fails or is
 * blank is dropped rather than aborting the call, so the result is always a hash, but it changes
 * whenever the set of readable sources or their values change.
 */
using System;
using System.Management;
using System.Security.Cryptography;
using System.Text;

namespace MilaTix
{
    public static class HwidManager
    {
        public static string GetMachineHwid()
        {
            // Parts are appended in fixed order MB, CPU, BIOS, GUID; reordering or relabelling
            // them changes the hash for every machine.
            StringBuilder rawData = new StringBuilder();

            // 1. Берем серийный номер материнской платы (самый стабильный)
            string motherboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber");
            if (!string.IsNullOrEmpty(motherboardSerial))
            {
                rawData.Append($"MB:{motherboardSerial};");
            }

            // 2. Берем ID процессора
            string cpuId = GetWmiProperty("Win32_Processor", "ProcessorId");
            if (!string.IsNullOrEmpty(cpuId))
            {
                rawData.Append($"CPU:{cpuId};");
            }

            // 3. Берем серийный номер BIOS (резерв)
            string biosSerial = GetWmiProperty("Win32_BIOS", "SerialNumber");
            if (!string.IsNullOrEmpty(biosSerial))
            {
                rawData.Append($"BIOS:{biosSerial};");
            }

            // 4. Якорь через Реестр Windows (MachineGuid)
            string regGuid = GetRegistryMachineGuid();
            if (!string.IsNullOrEmpty(regGuid))
            {
                rawData.Append($"GUID:{regGuid};");
            }

            // Если всё вообще пусто (экзотический случай), используем имя ПК + имя юзера как аварийный резерв
            string finalRaw = rawData.ToString();
            // Each appended part carries a label, so the text is empty only when all four sources
            // came back empty.
            if (string.IsNullOrWhiteSpace(finalRaw))
            {
                finalRaw = "BRANOREL_FALLBACK_" + Environment.MachineName + "_" + Environment.UserName;
            }

            return ComputeSha256(finalRaw);
        }

        private static string GetWmiProperty(string wmiClass, string propertyName)
        {
            try
            {
                using var searcher = new ManagementObjectSearcher($"SELECT {propertyName} FROM {wmiClass}");
                using var collection = searcher.Get();
                foreach (var obj in collection)
                {
                    // Takes the first instance with a usable trimmed value; empty values and the
                    // two placeholder strings below are skipped, so a board reporting a
                    // placeholder falls through to the next instance or to an empty result.
                    string? val = obj[propertyName]?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(val) && val != "To be filled by O.E.M." && val != "Default string")
                    {
                        return val;
                    }
                }
            }
            catch { }
            // Any query failure lands in the empty catch and also ends here, so the caller sees a
            // failed source the same as a missing one.
            return string.Empty;
        }

        private static string GetRegistryMachineGuid()
        {
            try
            {
                // The 64-bit registry view is requested explicitly so the same key is read whether
                // the process runs as 32-bit or 64-bit.
                using var baseKey = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Registry64);
                using var cryptKey = baseKey.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return cryptKey?.GetValue("MachineGuid")?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ComputeSha256(string rawData)
        {
            using var sha256 = SHA256.Create();
            byte[] bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(rawData));
            
            var builder = new StringBuilder();
            for (int i = 0; i < bytes.Length; i++)
            {
                // x2 gives two lowercase hex digits per byte, e.g. 10 becomes 0a, so the 32-byte
                // SHA-256 digest yields 64 characters.
                builder.Append(bytes[i].ToString("x2"));
            }
            return builder.ToString();
        }
    }
}
