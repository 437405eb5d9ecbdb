using Belvevik;

public class LauncherInstanceGateTests
{
    [Fact]
    public void A_second_gate_is_refused_until_the_first_is_disposed()
    {
        var name = "BelvevikTest-" + Guid.NewGuid();
        bool Other()
        {
            var acquired = false;
            var thread = new Thread(() => { using var gate = new LauncherInstanceGate(name); acquired = gate.Acquired; });
            thread.Start();
            thread.Join();
            return acquired;
        }

        using (var first = new LauncherInstanceGate(name))
        {
            Assert.True(first.Acquired);
            Assert.False(Other());
        }
        Assert.True(Other());
    }
}
