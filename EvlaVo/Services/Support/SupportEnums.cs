/*
 * Declares enums for how prompt traces are kept and how a support report was sent.
 */
namespace EvlaVo.Services.Support;

public enum PromptTraceMode
{
    None,
    Redacted,
    Raw,
}

public enum ReportSendOutcome
{
    SentViaMapi,
    MapiDeclined,
    MailtoFallback,
    BundleFailed,
}
