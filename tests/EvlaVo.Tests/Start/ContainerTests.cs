using System.Reflection;
using EvlaVo.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Start;

[Collection("App.Services")]
public class ContainerTests
{
    // The start builds the container App.ConfigureServices fills; a registration whose constructor
    // asks for a service nobody registered, or a cycle, fails here instead of at launch.
    [Fact]
    public void EveryRegistrationCanBeBuilt()
    {
        AppPaths.OverrideRoot(Directory.CreateTempSubdirectory("evlavo-start-").FullName);
        var services = new ServiceCollection();
        typeof(App).GetMethod("ConfigureServices", BindingFlags.Static | BindingFlags.NonPublic)!.Invoke(null, [services]);

        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }
}
