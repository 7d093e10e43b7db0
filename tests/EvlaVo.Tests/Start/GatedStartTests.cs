/*
 * Checks that the startup legal gate holds back the update runtime and the trial stamp until
 * onboarding is done and the terms are accepted. Real settings, legal, update, licence and
 * maintenance services are put in a provider with a counting reporter, then swapped into the
 * static App.Services. The gate is first called before onboarding, when nothing may start, then
 * twice after acceptance, when the runtime must start exactly once.
 */
using System.Runtime.CompilerServices;
using EvlaVo.Services.Legal;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.System;
using EvlaVo.Services.Updates;
using EvlaVo.Tests.Licensing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Start;

[Collection("App.Services")]
public class GatedStartTests
{
    /// <summary>
    /// Counts RunAsync calls so the test sees how often the gated runtime started; it does no other
    /// work.
    /// </summary>
    private sealed class Reporter : IInstallSourceReporter
    {
        internal int Runs;
        public Task RunAsync(bool networkProven, CancellationToken ct) { Runs++; return Task.CompletedTask; }
    }

    // The update runtime reports the install to the licence server, so it and the tryout wait for the
    // accepted terms, and a second pass through the gate starts nothing again.
    [Fact]
    public async Task TheGatedRuntimeStartsOnceTheLegalGatePasses()
    {
        // The temporary folder holds the terms and notice files given to LegalAcceptanceService,
        // plus the settings file.
        var dir = Directory.CreateTempSubdirectory("evlavo-gate-").FullName;
        File.WriteAllText(Path.Combine(dir, "EULA.md"), "Terms");
        File.WriteAllText(Path.Combine(dir, "PRIVACY.md"), "Notice");
        var settings = new SettingsService(Path.Combine(dir, "s.json"));
        var legal = new LegalAcceptanceService(settings, dir);
        var (reporter, stamp, scheduler) = (new Reporter(), new LicenseServiceTests.Stamp(null), new UpdateScheduler(null!, settings));
        var services = new ServiceCollection()
            .AddSingleton(settings)
            .AddSingleton(legal)
            .AddSingleton(new UpdateRuntimeCoordinator(scheduler, new AutoUpdateInstaller(scheduler, null!), reporter))
            .AddSingleton(new LicenseService(() => new HttpClient(), settings, stamp))
            .AddSingleton<IMaintenanceGate>(new MaintenanceGate([]))
            .AddSingleton<LicenseRevalidationScheduler>()
            .BuildServiceProvider();
        // App.Services is static, so the previous value is kept and put back in finally.
        var property = typeof(App).GetProperty(nameof(App.Services))!;
        var previous = property.GetValue(null);
        property.SetValue(null, services);
        try
        {
            // Creates an App without running its constructor; SuppressFinalize stops its finalizer
            // from running on that half-built object.
            var app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));
            GC.SuppressFinalize(app);

            // A new user at the welcome passes the startup gate unasked, and nothing starts.
            Assert.True(await app.EnsureLegalAcceptedAtStartupAsync());
            Assert.Equal(0, reporter.Runs);
            Assert.Equal(TrialStampReadOutcome.Missing, stamp.Read().Outcome);

            // The welcome's gate, the terms accepted, and a later pass.
            settings.SetBool("hasCompletedOnboarding", true);
            legal.Accept();
            Assert.True(await app.EnsureLegalAcceptedAtStartupAsync());
            // The second call after acceptance must leave the reporter count at 1.
            Assert.True(await app.EnsureLegalAcceptedAtStartupAsync());
            Assert.Equal(1, reporter.Runs);
            Assert.Equal(TrialStampReadOutcome.Present, stamp.Read().Outcome);
        }
        finally
        {
            property.SetValue(null, previous);
            // Stops both schedulers so they do not keep running after the test.
            scheduler.Stop();
            services.GetRequiredService<LicenseRevalidationScheduler>().Stop();
        }
    }
}
