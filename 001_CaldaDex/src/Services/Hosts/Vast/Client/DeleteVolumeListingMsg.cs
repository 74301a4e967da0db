namespace CaldaDex.Services.Hosts.Vast.Client
{
    using System	= global::System;

    [System.CodeDom.Compiler.GeneratedCode("NJsonSchema", "14.0.7.0 (NJsonSchema v11.0.0.0 (Newtonsoft.Json v13.0.0.0))")]
    public enum DeleteVolumeListingMsg
    {

        [System.Runtime.Serialization.EnumMember(Value = @"You must pass in `id` in the body of the request")]
        You_must_pass_in__id__in_the_body_of_the_request = 0,

        [System.Runtime.Serialization.EnumMember(Value = @"Volume listing does not exist")]
        Volume_listing_does_not_exist = 1,

        [System.Runtime.Serialization.EnumMember(Value = @"Unable to delete active volume listing")]
        Unable_to_delete_active_volume_listing = 2,

        [System.Runtime.Serialization.EnumMember(Value = @"Unable to delete volume listing.")]
        Unable_to_delete_volume_listing_ = 3,

    }

}
