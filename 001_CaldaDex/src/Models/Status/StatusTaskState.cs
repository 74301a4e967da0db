/*
 * Enumerates the states a status task can be in; Running is value zero, so it is the default.
 */
namespace CaldaDex.Models.Status;

public enum StatusTaskState
{
    Running,
    Completed,
    Failed,
    Cancelled
}
