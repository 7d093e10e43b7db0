/*
 * A class constructed with the enhancement service and declaring no members of its own.
 */
namespace EvlaVo.Services.AIEnhancement;

internal sealed class PromptDetectionService(AIEnhancementService enhancement);
