using System.Diagnostics;
using System.Reflection;
using System.Runtime.CompilerServices;
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Quit;

[Collection("App.Services")]
public class QuitDrainTests
{
    private readonly App _app = (App)RuntimeHelpers.GetUninitializedObject(typeof(App));

    public QuitDrainTests() => GC.SuppressFinalize(_app);

    private Task<T> Call<T>(string name, params object[] args) =>
        (Task<T>)typeof(App).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_app, args)!;

    private Task Call(string name, params object[] args) =>
        (Task)typeof(App).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(_app, args)!;

    [Fact]
    public async Task SecondQuitEndsTheWaitForATranscriptionInFlight()
    {
        var vm = new MainViewModel(new ServiceCollection().BuildServiceProvider()) { RecordingState = RecordingState.Transcribing };
        var clock = Stopwatch.StartNew();
        var first = Call("WaitForTranscriptionBeforeQuitAsync", vm);
        await Task.Delay(300);
        Assert.False(first.IsCompleted);

        Assert.True(Call("WaitForTranscriptionBeforeQuitAsync", vm).IsCompleted);
        await first.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task SecondQuitAbandonsTheImageJobDrain()
    {
        var jobs = new ImageGenerationJobService(new ServiceCollection().AddHttpClient().BuildServiceProvider()
            .GetRequiredService<IHttpClientFactory>());
        // A batch whose completion handler never returns outlives any cancel.
        Assert.True(jobs.TryStart(new ImageGenJobRequest("kite", null, AIProvider.OpenAI, "m", null, 1, null, null, false, true),
            new Uri("http://127.0.0.1:9/v1/"), null, _ => throw new InvalidOperationException(),
            _ => new TaskCompletionSource().Task));
        typeof(App).GetField("_imageJobService", BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(_app, jobs);

        var clock = Stopwatch.StartNew();
        var first = Call<bool>("DrainImageJobBeforeQuitAsync");
        Assert.False(first.IsCompleted);
        Assert.False(await Call<bool>("DrainImageJobBeforeQuitAsync"));
        Assert.True(await first.WaitAsync(TimeSpan.FromSeconds(4)));
        Assert.True(clock.Elapsed < TimeSpan.FromSeconds(4));
    }
}
