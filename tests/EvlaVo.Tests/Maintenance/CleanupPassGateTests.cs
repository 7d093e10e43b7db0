using System.Reflection;
using System.Runtime.CompilerServices;
using EvlaVo.Services.Data;
using EvlaVo.Services.Maintenance;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Maintenance;

// App.Services and AppPaths are process-wide: the classes that set them run one at a time.
[Collection("App.Services")]
public class CleanupPassGateTests
{
    [Fact]
    public async Task CleanupPassIsSkippedWhileAnUpdateApplies()
    {
        var gate = new MaintenanceGate([]);
        var passes = 0;
        var services = new ServiceCollection()
            .AddSingleton<IMaintenanceGate>(gate)
            .AddSingleton<TranscriptionCleanupService>(_ => { passes++; throw new InvalidOperationException("pass ran"); })
            .BuildServiceProvider();
        var property = typeof(App).GetProperty(nameof(App.Services))!;
        var previous = property.GetValue(null);
        property.SetValue(null, services);
        try
        {
            var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
            GC.SuppressFinalize(app);
            var run = typeof(App).GetMethod("RunTranscriptionCleanupAsync", BindingFlags.Instance | BindingFlags.NonPublic)!;

            Assert.True(gate.TryBeginUpdateApply(out var update));
            await (Task)run.Invoke(app, ["Periodic"])!;
            Assert.Equal(0, passes);

            update.Dispose();
            await (Task)run.Invoke(app, ["Periodic"])!;
            Assert.Equal(1, passes);
        }
        finally
        {
            property.SetValue(null, previous);
        }
    }
}
