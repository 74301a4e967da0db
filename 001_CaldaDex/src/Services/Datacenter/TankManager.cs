namespace CaldaDex.Services.Datacenter;

/// <summary>
/// Tank types a restorable resource can come from. The two cloud types mark cloud resources;
/// any other tank type is local.
/// </summary>
public static class TankManager
{
    public const string CloudTankType = "cloud";
    public const string CloudV2TankType = "cloud-v2";
}
