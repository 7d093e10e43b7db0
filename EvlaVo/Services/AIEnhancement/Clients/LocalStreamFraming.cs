/*
 * Names the two framings a local streaming client can read.
 */
namespace EvlaVo.Services.AIEnhancement.Clients;

internal enum LocalStreamFraming
{
    Sse,
    Ndjson,
}
