/*
 * Holds the machine and client description that HardwareIdCollector fills in and that the login
 * and validate requests send to the licensing server.
 */
using System;
using Newtonsoft.Json;

namespace Run.Data.Dto.LicensingServer
{
    public class DeviceInfoDto
    {
        /// <summary>
        /// Each JSON key is spelled out to match its property, so renaming a property in C# does
        /// not change the wire format.
        /// </summary>
        [JsonProperty("Hostname")]
        public string Hostname { get; set; }

        [JsonProperty("OperatingSystem")]
        public string OperatingSystem { get; set; }

        [JsonProperty("MachineId")]
        public string MachineId { get; set; }

        [JsonProperty("ProcessorId")]
        public string ProcessorId { get; set; }

        [JsonProperty("MacAddress")]
        public string MacAddress { get; set; }

        [JsonProperty("MotherboardSerial")]
        public string MotherboardSerial { get; set; }

        [JsonProperty("ClientVersion")]
        public string ClientVersion { get; set; }
    }
}
