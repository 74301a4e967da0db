namespace CaldaDex.Services.Hosts.Vast.Client
{
    using System	= global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum Response55Error
    {
        [System.Runtime.Serialization.EnumMember(Value = @"missing_input")]
        Missing_input = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"empty_input")]
        Empty_input = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"input_too_long")]
        Input_too_long = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"invalid_characters")]
        Invalid_characters = 3,

        [System.Runtime.Serialization.EnumMember(Value = @"nonexistent_key")]
        Nonexistent_key = 4,

    }

}
