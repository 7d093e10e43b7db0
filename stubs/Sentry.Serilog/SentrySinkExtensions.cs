// Stand-in for Sentry.Serilog's WriteTo.Sentry sink: hands breadcrumbs and events on to the served Sentry SDK.
using Sentry;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog;

public sealed class SentrySerilogOptions : SentryOptions
{
    public LogEventLevel MinimumBreadcrumbLevel { get; set; } = LogEventLevel.Information;
    public LogEventLevel MinimumEventLevel { get; set; } = LogEventLevel.Error;
    public bool InitializeSdk { get; set; } = true;
}

public static class SentrySinkExtensions
{
    public static LoggerConfiguration Sentry(this LoggerSinkConfiguration writeTo, Action<SentrySerilogOptions> configure)
    {
        var options = new SentrySerilogOptions();
        configure(options);
        // Sentry.Serilog's sink keeps the handle that SentrySdk.Init returns and disposes it along
        // with the logger; this stub drops it, so disposing the logger neither flushes nor closes
        // the SDK.
        if (options.InitializeSdk) SentrySdk.Init(options);
        return writeTo.Sink(new SentrySink(options), (LogEventLevel)Math.Min((int)options.MinimumBreadcrumbLevel, (int)options.MinimumEventLevel));
    }

    private sealed class SentrySink(SentrySerilogOptions options) : ILogEventSink
    {
        public void Emit(LogEvent logEvent)
        {
            var message = logEvent.RenderMessage();
            var category = logEvent.Properties.TryGetValue(Constants.SourceContextPropertyName, out var source)
                ? (source as ScalarValue)?.Value?.ToString() : null;
            if (logEvent.Level >= options.MinimumEventLevel)
            {
                var evt = new SentryEvent(logEvent.Exception)
                {
                    Message = new SentryMessage { Message = logEvent.MessageTemplate.Text, Formatted = message },
                    Logger = category,
                    Level = logEvent.Level switch
                    {
                        LogEventLevel.Fatal => SentryLevel.Fatal,
                        LogEventLevel.Error => SentryLevel.Error,
                        LogEventLevel.Warning => SentryLevel.Warning,
                        LogEventLevel.Information => SentryLevel.Info,
                        _ => SentryLevel.Debug,
                    },
                };
                foreach (var (key, value) in logEvent.Properties) evt.SetExtra(key, value.ToString());
                SentrySdk.CaptureEvent(evt);
            }
            else if (logEvent.Level >= options.MinimumBreadcrumbLevel)
            {
                SentrySdk.AddBreadcrumb(message, category, level: logEvent.Level switch
                {
                    LogEventLevel.Verbose or LogEventLevel.Debug => BreadcrumbLevel.Debug,
                    LogEventLevel.Information => BreadcrumbLevel.Info,
                    LogEventLevel.Warning => BreadcrumbLevel.Warning,
                    LogEventLevel.Error => BreadcrumbLevel.Error,
                    _ => BreadcrumbLevel.Fatal,
                });
            }
        }
    }
}
