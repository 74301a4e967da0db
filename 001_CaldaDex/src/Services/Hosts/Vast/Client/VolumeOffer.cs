using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace CaldaDex.Services.Hosts.Vast.Client
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public class VolumeOffer
    {
        [JsonProperty("ask_contract_id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Ask_contract_id { get; set; }

        [JsonProperty("bundle_id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Bundle_id { get; set; }

        [JsonProperty("cpu_arch", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Cpu_arch { get; set; }

        [JsonProperty("cpu_ghz", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Cpu_ghz { get; set; }

        [JsonProperty("cpu_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Cpu_name { get; set; }

        [JsonProperty("cuda_max_good", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Cuda_max_good { get; set; }

        [JsonProperty("disk_bw", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Disk_bw { get; set; }

        [JsonProperty("disk_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Disk_name { get; set; }

        [JsonProperty("disk_space", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Disk_space { get; set; }

        [JsonProperty("driver_vers", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Driver_vers { get; set; }

        [JsonProperty("driver_version", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Driver_version { get; set; }

        [JsonProperty("duration", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Duration { get; set; }

        [JsonProperty("end_date", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double End_date { get; set; }

        [JsonProperty("external", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool External { get; set; }

        [JsonProperty("geolocation", Required = Required.Default, NullValueHandling = NullValueHandling.Ignore)]
        public string Geolocation { get; set; }

        [JsonProperty("geolocode", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Geolocode { get; set; }

        [JsonProperty("gpu_arch", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Gpu_arch { get; set; }

        [JsonProperty("host_id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Host_id { get; set; }

        [JsonProperty("id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; set; }

        [JsonProperty("inet_down", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Inet_down { get; set; }

        [JsonProperty("inet_up", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Inet_up { get; set; }

        [JsonProperty("machine_id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Machine_id { get; set; }

        [JsonProperty("mobo_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Mobo_name { get; set; }

        [JsonProperty("reliability", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Reliability { get; set; }

        [JsonProperty("reliability2", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Reliability2 { get; set; }

        [JsonProperty("reliability_mult", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Reliability_mult { get; set; }

        [JsonProperty("start_date", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Start_date { get; set; }

        [JsonProperty("static_ip", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool Static_ip { get; set; }

        [JsonProperty("storage_cost", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Storage_cost { get; set; }

        [JsonProperty("storage_total_cost", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Storage_total_cost { get; set; }

        [JsonProperty("vericode", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Vericode { get; set; }

        [JsonProperty("verification", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Verification { get; set; }

        [JsonProperty("vms_enabled", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool Vms_enabled { get; set; }

        private IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }
}
