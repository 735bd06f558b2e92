using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class StartTests
{
    [Fact]
    public void StartLoadsTheLocalProfileThenBootstrap()
    {
        Host.Program.Start(false);

        Assert.Equal("Local", EnvironmentManager.Current.name);
        Assert.Equal("http://127.0.0.1:5080", EnvironmentManager.Current.apiUrl);
        Assert.Equal(7777, EnvironmentManager.Current.networkPort);
        Assert.Equal("Bootstrap", SceneManager.GetActiveScene().name);
    }
}
