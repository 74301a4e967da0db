using CaldaDex.Services.DeepLink;

namespace CaldaDex.Tests.Services.DeepLink;

public class SingleInstanceManagerTests
{
    [Fact]
    public async Task SecondCopy_ForwardsItsLinkToTheRunningCopy()
    {
        Assert.True(SingleInstanceManager.TryAcquireLock([]));
        try
        {
            // The second start finds the lock taken, hands its link over the pipe and is told to exit.
            Assert.False(SingleInstanceManager.TryAcquireLock(["--flag", "brilevo://purchase?route=r1"]));

            var received = new List<string>();
            for (var i = 0; i < 50 && received.Count == 0; i++)
            {
                await Task.Delay(100);
                received.AddRange(SingleInstanceManager.GetQueuedDeepLinks());
            }
            Assert.Equal(["brilevo://purchase?route=r1"], received);
        }
        finally
        {
            SingleInstanceManager.ReleaseLock();
        }
    }
}
