using System.Collections.Generic;
using Newtonsoft.Json;

namespace CaldaDex.Services.Hosts.Vast.Client
{
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public class Volume
    {
        [JsonProperty("instances", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public System.Collections.Generic.ICollection<object> Instances { get; set; }
        [JsonProperty("driver_version", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Driver_version { get; set; }
        [JsonProperty("cuda_max_good", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Cuda_max_good { get; set; }
        [JsonProperty("machine_id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Machine_id { get; set; }
        [JsonProperty("public_ipaddr", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Public_ipaddr { get; set; }
        [JsonProperty("reliability2", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Reliability2 { get; set; }
        [JsonProperty("host_id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Host_id { get; set; }
        [JsonProperty("cpu_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Cpu_name { get; set; }
        [JsonProperty("mobo_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Mobo_name { get; set; }
        [JsonProperty("disk_space", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Disk_space { get; set; }
        [JsonProperty("disk_name", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Disk_name { get; set; }
        [JsonProperty("inet_up", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Inet_up { get; set; }
        [JsonProperty("inet_down", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Inet_down { get; set; }
        [JsonProperty("storage_total_cost", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Storage_total_cost { get; set; }
        [JsonProperty("os_version", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Os_version { get; set; }
        [JsonProperty("verification", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Verification { get; set; }
        [JsonProperty("static_ip", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public bool Static_ip { get; set; }
        [JsonProperty("cpu_arch", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Cpu_arch { get; set; }
        [JsonProperty("start_date", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public double Start_date { get; set; }
        [JsonProperty("id", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; set; }
        [JsonProperty("status", Required = Required.DisallowNull, NullValueHandling = NullValueHandling.Ignore)]
        public string Status { get; set; }

        private System.Collections.Generic.IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public System.Collections.Generic.IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new System.Collections.Generic.Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }

    }
}
