/*
 * Enumerates the kinds of status task; Main is value zero, so it is the default.
 */
namespace CaldaDex.Models.Status;

public enum StatusTaskType
{
    Main,
    Background,
    Transient
}
