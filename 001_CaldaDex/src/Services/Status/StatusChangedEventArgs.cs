/*
 * Carries one status update's message text, loading flag and status category as event data, with
 * all three set once by the constructor and read-only afterward.
 */
using System;

namespace CaldaDex.Services.Status
{
    public class StatusChangedEventArgs : EventArgs
    {
        public string Message { get; }
        public bool IsLoading { get; }
        public StatusType StatusType { get; }

        /// <summary>
        /// Arguments are stored exactly as passed, with no null or range checks.
        /// </summary>
        public StatusChangedEventArgs(string message, bool isLoading, StatusType statusType)
        {
            Message = message;
            IsLoading = isLoading;
            StatusType = statusType;
        }
    }
}
