/*
 * Checks that Harness.Start leaves the Local environment profile active, on network port 7777,
 * with the Bootstrap scene open.
 */
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void StartLoadsTheLocalProfileThenBootstrap()
    {
        Harness.Start();

        Assert.Equal("Local", EnvironmentManager.Current.name);
        Assert.Equal(7777, EnvironmentManager.Current.networkPort);
        Assert.Equal("Bootstrap", SceneManager.GetActiveScene().name);
    }
}
