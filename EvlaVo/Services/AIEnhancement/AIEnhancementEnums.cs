/*
 * Declares the enhancement provider list and enums for image jobs and local servers, with implicit
 * values from zero.
 */
namespace EvlaVo.Services.AIEnhancement;

public enum AIProvider
{
    Anthropic,
    OpenAI,
    Gemini,
    Groq,
    Mistral,
    OpenRouter,
    Cerebras,
    LocalServer,
    OnThisPc,
}

public enum ImageGenerationJobPhase
{
    Idle,
    Preparing,
    Generating,
    Committing,
}

public enum LocalServerApi
{
    Ollama,
    OpenAICompatible,
}

/// <summary>
/// Unknown is zero, so an unset compute value reads as Unknown.
/// </summary>
public enum LocalServerCompute
{
    Unknown,
    Processor,
    GraphicsCard,
}

public enum OllamaGraphicsFixOutcome
{
    NowOnGraphics,
    StillOnProcessor,
    Unknown,
    RestartManually,
    DidNotRestart,
    SetFailed,
}

public enum ReferenceNormalizeKind
{
    MultiPictureJpeg,
    Avif,
}
