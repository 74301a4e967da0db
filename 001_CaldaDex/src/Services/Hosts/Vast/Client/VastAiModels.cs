using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace CaldaDex.Services.Hosts.Vast.Client
{
    /// <summary>
    /// Extension data arrives as JSON tokens; callers read the values as CLR primitives
    /// (long for integers, double for fractions, string, bool), so scalar tokens are unwrapped
    /// once deserialization is done. Arrays and objects stay tokens.
    /// </summary>
    internal static class ExtensionData
    {
        public static void ToClrValues(IDictionary<string, object>? properties)
        {
            if (properties == null)
                return;

            foreach (var key in properties.Keys.ToList())
            {
                if (properties[key] is JValue value)
                    properties[key] = value.Value!;
            }
        }
    }

    /// <summary>Body of PUT /api/v0/search/asks/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class SearchOffersRequest
    {
        [JsonProperty("q", NullValueHandling = NullValueHandling.Ignore)]
        public OfferSearchQuery Q { get; set; }
    }

    /// <summary>Offer search query: each filter is an operator object such as {"gte": 24000}.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class OfferSearchQuery
    {
        [JsonProperty("verified", NullValueHandling = NullValueHandling.Ignore)]
        public object Verified { get; set; }

        [JsonProperty("rentable", NullValueHandling = NullValueHandling.Ignore)]
        public object Rentable { get; set; }

        [JsonProperty("external", NullValueHandling = NullValueHandling.Ignore)]
        public object External { get; set; }

        [JsonProperty("rented", NullValueHandling = NullValueHandling.Ignore)]
        public object Rented { get; set; }

        [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public OfferSearchType? Type { get; set; }

        [JsonProperty("limit", NullValueHandling = NullValueHandling.Ignore)]
        public int? Limit { get; set; }

        [JsonProperty("reliability2", NullValueHandling = NullValueHandling.Ignore)]
        public object Reliability2 { get; set; }

        [JsonProperty("gpu_name", NullValueHandling = NullValueHandling.Ignore)]
        public object Gpu_name { get; set; }

        [JsonProperty("gpu_ram", NullValueHandling = NullValueHandling.Ignore)]
        public object Gpu_ram { get; set; }

        [JsonProperty("inet_down", NullValueHandling = NullValueHandling.Ignore)]
        public object Inet_down { get; set; }

        [JsonProperty("geolocation", NullValueHandling = NullValueHandling.Ignore)]
        public object Geolocation { get; set; }

        [JsonProperty("static_ip", NullValueHandling = NullValueHandling.Ignore)]
        public object Static_ip { get; set; }

        private IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum OfferSearchType
    {
        [EnumMember(Value = @"on-demand")]
        OnDemand = 0,

        [EnumMember(Value = @"bid")]
        Bid = 1,

        [EnumMember(Value = @"reserved")]
        Reserved = 2,
    }

    /// <summary>Response of PUT /api/v0/search/asks/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class SearchOffersResponse
    {
        [JsonProperty("offers", NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<VastOffer> Offers { get; set; }
    }

    /// <summary>One machine offer from the search.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class VastOffer
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; set; }

        [JsonProperty("cuda_max_good", NullValueHandling = NullValueHandling.Ignore)]
        public double Cuda_max_good { get; set; }

        [JsonProperty("num_gpus", NullValueHandling = NullValueHandling.Ignore)]
        public int Num_gpus { get; set; }

        [JsonProperty("gpu_name", NullValueHandling = NullValueHandling.Ignore)]
        public string Gpu_name { get; set; }

        [JsonProperty("pcie_bw", NullValueHandling = NullValueHandling.Ignore)]
        public double Pcie_bw { get; set; }

        [JsonProperty("cpu_cores_effective", NullValueHandling = NullValueHandling.Ignore)]
        public double Cpu_cores_effective { get; set; }

        [JsonProperty("cpu_ram", NullValueHandling = NullValueHandling.Ignore)]
        public double Cpu_ram { get; set; }

        [JsonProperty("disk_space", NullValueHandling = NullValueHandling.Ignore)]
        public double Disk_space { get; set; }

        [JsonProperty("dph_total", NullValueHandling = NullValueHandling.Ignore)]
        public double Dph_total { get; set; }

        [JsonProperty("dlperf", NullValueHandling = NullValueHandling.Ignore)]
        public double Dlperf { get; set; }

        [JsonProperty("dlperf_per_dphtotal", NullValueHandling = NullValueHandling.Ignore)]
        public double Dlperf_per_dphtotal { get; set; }

        [JsonProperty("inet_up", NullValueHandling = NullValueHandling.Ignore)]
        public double Inet_up { get; set; }

        [JsonProperty("inet_down", NullValueHandling = NullValueHandling.Ignore)]
        public double Inet_down { get; set; }

        [JsonProperty("reliability2", NullValueHandling = NullValueHandling.Ignore)]
        public double Reliability2 { get; set; }

        [JsonProperty("verified", NullValueHandling = NullValueHandling.Ignore)]
        public bool Verified { get; set; }

        [JsonProperty("rentable", NullValueHandling = NullValueHandling.Ignore)]
        public bool Rentable { get; set; }

        [JsonProperty("rented", NullValueHandling = NullValueHandling.Ignore)]
        public bool Rented { get; set; }

        [JsonProperty("machine_id", NullValueHandling = NullValueHandling.Ignore)]
        public int Machine_id { get; set; }

        [JsonProperty("geolocation", NullValueHandling = NullValueHandling.Ignore)]
        public string Geolocation { get; set; }

        [JsonProperty("direct_port_count", NullValueHandling = NullValueHandling.Ignore)]
        public int Direct_port_count { get; set; }

        [JsonProperty("max_bid", NullValueHandling = NullValueHandling.Ignore)]
        public double Max_bid { get; set; }

        [JsonProperty("min_bid", NullValueHandling = NullValueHandling.Ignore)]
        public double Min_bid { get; set; }

        [JsonProperty("bw_nvlink", NullValueHandling = NullValueHandling.Ignore)]
        public double Bw_nvlink { get; set; }

        [JsonProperty("compute_cap", NullValueHandling = NullValueHandling.Ignore)]
        public int Compute_cap { get; set; }

        [JsonProperty("cpu_arch", NullValueHandling = NullValueHandling.Ignore)]
        public string Cpu_arch { get; set; }

        [JsonProperty("gpu_arch", NullValueHandling = NullValueHandling.Ignore)]
        public string Gpu_arch { get; set; }

        [JsonProperty("driver_version", NullValueHandling = NullValueHandling.Ignore)]
        public string Driver_version { get; set; }

        [JsonProperty("ubuntu_version", NullValueHandling = NullValueHandling.Ignore)]
        public string Ubuntu_version { get; set; }

        private IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context) => ExtensionData.ToClrValues(_additionalProperties);
    }

    /// <summary>Body of PUT /api/v0/asks/{id}/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateInstanceRequest
    {
        [JsonProperty("client_id", NullValueHandling = NullValueHandling.Ignore)]
        public string Client_id { get; set; }

        [JsonProperty("image", NullValueHandling = NullValueHandling.Ignore)]
        public string Image { get; set; }

        [JsonProperty("disk", NullValueHandling = NullValueHandling.Ignore)]
        public double Disk { get; set; }

        [JsonProperty("env", NullValueHandling = NullValueHandling.Ignore)]
        public IDictionary<string, string> Env { get; set; }

        [JsonProperty("runtype", NullValueHandling = NullValueHandling.Ignore)]
        public string Runtype { get; set; }

        [JsonProperty("onstart", NullValueHandling = NullValueHandling.Ignore)]
        public string Onstart { get; set; }

        [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
        public string Label { get; set; }
    }

    /// <summary>Response of PUT /api/v0/asks/{id}/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class CreateInstanceResponse
    {
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }

        [JsonProperty("new_contract", NullValueHandling = NullValueHandling.Ignore)]
        public int New_contract { get; set; }
    }

    /// <summary>Response of GET /api/v0/instances/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class InstanceListResponse
    {
        [JsonProperty("instances", NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<Instance> Instances { get; set; }
    }

    /// <summary>Response of GET /api/v0/instances/{id}/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class InstanceResponse
    {
        [JsonProperty("instances", NullValueHandling = NullValueHandling.Ignore)]
        public Instance Instance { get; set; }
    }

    /// <summary>A rented instance.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class Instance
    {
        [JsonProperty("id", NullValueHandling = NullValueHandling.Ignore)]
        public int Id { get; set; }

        [JsonProperty("label", NullValueHandling = NullValueHandling.Ignore)]
        public string Label { get; set; }

        [JsonProperty("actual_status", NullValueHandling = NullValueHandling.Ignore)]
        public string Actual_status { get; set; }

        [JsonProperty("intended_status", NullValueHandling = NullValueHandling.Ignore)]
        public string Intended_status { get; set; }

        [JsonProperty("cur_state", NullValueHandling = NullValueHandling.Ignore)]
        public string Cur_state { get; set; }

        [JsonProperty("next_state", NullValueHandling = NullValueHandling.Ignore)]
        public string Next_state { get; set; }

        [JsonProperty("status_msg", NullValueHandling = NullValueHandling.Ignore)]
        public string Status_msg { get; set; }

        [JsonProperty("ssh_host", NullValueHandling = NullValueHandling.Ignore)]
        public string Ssh_host { get; set; }

        [JsonProperty("ssh_port", NullValueHandling = NullValueHandling.Ignore)]
        public int? Ssh_port { get; set; }

        [JsonProperty("ssh_idx", NullValueHandling = NullValueHandling.Ignore)]
        public string Ssh_idx { get; set; }

        [JsonProperty("public_ipaddr", NullValueHandling = NullValueHandling.Ignore)]
        public string Public_ipaddr { get; set; }

        [JsonProperty("local_ipaddrs", NullValueHandling = NullValueHandling.Ignore)]
        public string Local_ipaddrs { get; set; }

        [JsonProperty("direct_port_start", NullValueHandling = NullValueHandling.Ignore)]
        public int? Direct_port_start { get; set; }

        [JsonProperty("direct_port_end", NullValueHandling = NullValueHandling.Ignore)]
        public int? Direct_port_end { get; set; }

        [JsonProperty("machine_dir_ssh_port", NullValueHandling = NullValueHandling.Ignore)]
        public int? Machine_dir_ssh_port { get; set; }

        [JsonProperty("template_id", NullValueHandling = NullValueHandling.Ignore)]
        public int? Template_id { get; set; }

        [JsonProperty("template_hash_id", NullValueHandling = NullValueHandling.Ignore)]
        public string Template_hash_id { get; set; }

        [JsonProperty("image_uuid", NullValueHandling = NullValueHandling.Ignore)]
        public string Image_uuid { get; set; }

        [JsonProperty("image_args", NullValueHandling = NullValueHandling.Ignore)]
        public ICollection<string> Image_args { get; set; }

        [JsonProperty("image_runtype", NullValueHandling = NullValueHandling.Ignore)]
        public string Image_runtype { get; set; }

        [JsonProperty("onstart", NullValueHandling = NullValueHandling.Ignore)]
        public string Onstart { get; set; }

        [JsonProperty("jupyter_token", NullValueHandling = NullValueHandling.Ignore)]
        public string Jupyter_token { get; set; }

        [JsonProperty("gpu_arch", NullValueHandling = NullValueHandling.Ignore)]
        public string Gpu_arch { get; set; }

        [JsonProperty("gpu_util", NullValueHandling = NullValueHandling.Ignore)]
        public float? Gpu_util { get; set; }

        [JsonProperty("gpu_temp", NullValueHandling = NullValueHandling.Ignore)]
        public float? Gpu_temp { get; set; }

        [JsonProperty("cuda_max_good", NullValueHandling = NullValueHandling.Ignore)]
        public float? Cuda_max_good { get; set; }

        [JsonProperty("driver_version", NullValueHandling = NullValueHandling.Ignore)]
        public string Driver_version { get; set; }

        [JsonProperty("disk_util", NullValueHandling = NullValueHandling.Ignore)]
        public float? Disk_util { get; set; }

        [JsonProperty("disk_usage", NullValueHandling = NullValueHandling.Ignore)]
        public float? Disk_usage { get; set; }

        [JsonProperty("cpu_util", NullValueHandling = NullValueHandling.Ignore)]
        public float? Cpu_util { get; set; }

        [JsonProperty("mem_usage", NullValueHandling = NullValueHandling.Ignore)]
        public float? Mem_usage { get; set; }

        [JsonProperty("mem_limit", NullValueHandling = NullValueHandling.Ignore)]
        public float? Mem_limit { get; set; }

        [JsonProperty("vmem_usage", NullValueHandling = NullValueHandling.Ignore)]
        public float? Vmem_usage { get; set; }

        [JsonProperty("uptime_mins", NullValueHandling = NullValueHandling.Ignore)]
        public float? Uptime_mins { get; set; }

        [JsonProperty("ports", NullValueHandling = NullValueHandling.Ignore)]
        public IDictionary<string, ICollection<VastPortBinding>> Ports { get; set; }

        [JsonProperty("extra_env", NullValueHandling = NullValueHandling.Ignore)]
        public object Extra_env { get; set; }

        private IDictionary<string, object> _additionalProperties;

        [JsonExtensionData]
        public IDictionary<string, object> AdditionalProperties
        {
            get { return _additionalProperties ?? (_additionalProperties = new Dictionary<string, object>()); }
            set { _additionalProperties = value; }
        }

        [OnDeserialized]
        internal void OnDeserialized(StreamingContext context) => ExtensionData.ToClrValues(_additionalProperties);
    }

    /// <summary>One host binding of a container port, e.g. {"HostIp": "0.0.0.0", "HostPort": "40123"}.</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class VastPortBinding
    {
        [JsonProperty("HostIp", NullValueHandling = NullValueHandling.Ignore)]
        public string HostIp { get; set; }

        [JsonProperty("HostPort", NullValueHandling = NullValueHandling.Ignore)]
        public string HostPort { get; set; }
    }

    /// <summary>Body of PUT /api/v0/instances/{id}/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class InstanceStateRequest
    {
        [JsonProperty("state", NullValueHandling = NullValueHandling.Ignore)]
        [JsonConverter(typeof(StringEnumConverter))]
        public InstanceState? State { get; set; }
    }

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum InstanceState
    {
        [EnumMember(Value = @"running")]
        Running = 0,

        [EnumMember(Value = @"stopped")]
        Stopped = 1,
    }

    /// <summary>Response of PUT /api/v0/instances/{id}/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class InstanceStateResponse
    {
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }
    }

    /// <summary>Response of DELETE /api/v0/instances/{id}/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class DestroyInstanceResponse
    {
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }
    }

    /// <summary>Body of POST /api/v0/instances/{id}/ssh/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AttachSshKeyRequest
    {
        [JsonProperty("ssh_key", NullValueHandling = NullValueHandling.Ignore)]
        public string Ssh_key { get; set; }
    }

    /// <summary>Response of POST /api/v0/instances/{id}/ssh/</summary>
    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public partial class AttachSshKeyResponse
    {
        [JsonProperty("success", NullValueHandling = NullValueHandling.Ignore)]
        public bool Success { get; set; }

        [JsonProperty("msg", NullValueHandling = NullValueHandling.Ignore)]
        public string Msg { get; set; }
    }
}
