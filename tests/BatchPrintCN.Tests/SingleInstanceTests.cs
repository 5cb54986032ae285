using System.Threading;
using Xunit;

namespace BatchPrintCN.Tests;

public class SingleInstanceTests
{
    [Fact]
    public void ProbeSeesTheGate()
    {
        Assert.Equal(SingleInstance.ProbeCodeFree, SingleInstance.RunProbe());

        Assert.True(SingleInstance.TryAcquire(SingleInstance.CurrentExePath));
        try { Assert.Equal(SingleInstance.ProbeCodeOwnedByOther, SingleInstance.RunProbe()); }
        finally { SingleInstance.Release(); }

        // Another holder of the same named mutex (as a second instance would be) also counts as taken.
        using (new Mutex(false, SingleInstance.MutexNameFor(SingleInstance.CurrentExePath)))
            Assert.Equal(SingleInstance.ProbeCodeOwnedByOther, SingleInstance.RunProbe());

        Assert.Equal(SingleInstance.ProbeCodeFree, SingleInstance.RunProbe());
    }
}
