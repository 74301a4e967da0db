/*
 * Lists the three ways an instance can change: added, removed or updated.
 */
using CaldaDex.Models.Hosting;

namespace CaldaDex.Services.Hosts;

public enum InstanceChangeType
{
    Added,
    Removed,
    Updated
}
