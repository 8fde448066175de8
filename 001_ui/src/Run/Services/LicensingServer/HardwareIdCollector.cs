/*
 * Builds a DeviceInfoDto from the registry, WMI and Environment so the licensing server can bind a
 * license to one machine. GetDeviceInfo is the only public entry point, and it calls one private
 * reader per field. Each reader catches its own failure, logs it and returns "UNKNOWN", so a
 * missing WMI class or registry key never stops the other fields or the request. The result lives
 * in a static field, so every instance, including those held by newly created LicenseClient
 * objects, reuses the first collection.
 */
using System;
using System.Management;
using Microsoft.Win32;
using Run.Data.Dto.LicensingServer;

namespace Run.Services.LicensingServer
{
    /// <summary>
    /// Collects hardware identifiers for license binding
    /// </summary>
    public class HardwareIdCollector
    {
        /// <summary>
        /// Sent as DeviceInfoDto.ClientVersion with every collected description.
        /// </summary>
        private const string CLIENT_VERSION = "1.0.0";
        /// <summary>
        /// Static, so the cache is shared by every HardwareIdCollector instance and survives
        /// disposal of the LicenseClient that created it.
        /// </summary>
        private static DeviceInfoDto _cached;

        public DeviceInfoDto GetDeviceInfo()
        {
            // MachineId/MacAddress/MotherboardSerial are stable for the life of the
            // Revit session, so gather once and reuse on every request.
            if (_cached != null) return _cached;
            // Every reader returns a string on failure, so the cached object never holds a null
            // field from a reader that threw.
            _cached = new DeviceInfoDto
            {
                Hostname = GetHostname(),
                OperatingSystem = GetOperatingSystem(),
                MachineId = GetMachineId(),
                ProcessorId = GetProcessorId(),
                MacAddress = GetMacAddress(),
                MotherboardSerial = GetMotherboardSerial(),
                ClientVersion = CLIENT_VERSION
            };
            return _cached;
        }

        private string GetHostname()
        {
            try
            {
                return Environment.MachineName;
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to get hostname: {ex.Message}");
                return "UNKNOWN";
            }
        }

        private string GetOperatingSystem()
        {
            try
            {
                // Prefixes "Windows " to Version.ToString() of the running OS, whatever OS the
                // process is actually on.
                return $"Windows {Environment.OSVersion.Version}";
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to get OS version: {ex.Message}");
                return "UNKNOWN";
            }
        }

        private string GetMachineId()
        {
            try
            {
                // The Cryptography key's MachineGuid value identifies the Windows install; a
                // missing key or value falls through to "UNKNOWN" without logging.
                using (var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"))
                {
                    if (key != null)
                    {
                        var machineGuid = key.GetValue("MachineGuid");
                        if (machineGuid != null)
                        {
                            return machineGuid.ToString();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to get Machine ID: {ex.Message}");
            }

            return "UNKNOWN";
        }

        private string GetProcessorId()
        {
            try
            {
                // Returns the ProcessorId of the first processor that reports one, so a
                // multi-socket machine yields a single value.
                using (var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor"))
                using (var processors = searcher.Get())
                {
                    foreach (ManagementObject processor in processors)
                    {
                        // Each enumerated ManagementObject is disposed as soon as it has been
                        // read, including on the early return.
                        using (processor)
                        {
                            var procId = processor["ProcessorId"];
                            if (procId != null)
                            {
                                return procId.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to get Processor ID: {ex.Message}");
            }

            return "UNKNOWN";
        }

        private string GetMacAddress()
        {
            try
            {
                // The WQL filter keeps only physical adapters that have a MAC, and the loop still
                // skips blank strings; the first match in WMI enumeration order wins.
                using (var searcher = new ManagementObjectSearcher(
                    "SELECT MACAddress FROM Win32_NetworkAdapter WHERE MACAddress IS NOT NULL AND PhysicalAdapter = True"))
                using (var adapters = searcher.Get())
                {
                    foreach (ManagementObject adapter in adapters)
                    {
                        using (adapter)
                        {
                            var mac = adapter["MACAddress"];
                            if (mac != null && !string.IsNullOrWhiteSpace(mac.ToString()))
                            {
                                return mac.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to get MAC Address: {ex.Message}");
            }

            return "UNKNOWN";
        }

        private string GetMotherboardSerial()
        {
            try
            {
                // Takes the SerialNumber of the first baseboard whose value is not null; no other
                // check is applied to it.
                using (var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_BaseBoard"))
                using (var boards = searcher.Get())
                {
                    foreach (ManagementObject board in boards)
                    {
                        using (board)
                        {
                            var serial = board["SerialNumber"];
                            if (serial != null)
                            {
                                return serial.ToString();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                InputOutput.Log($"Failed to get Motherboard Serial: {ex.Message}");
            }

            return "UNKNOWN";
        }
    }
}
