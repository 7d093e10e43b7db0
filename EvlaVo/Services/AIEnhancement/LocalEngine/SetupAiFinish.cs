namespace EvlaVo.Services.AIEnhancement.LocalEngine;

/// <summary>Whether express setup's built-in model pick is still wanted when its download lands.</summary>
internal static class SetupAiFinish
{
    internal static bool AdoptionHolds(bool providerIsOnThisPc, bool aiTurnedOff, bool engineOffered, bool pendingInCatalog,
        bool routeServes, string currentOnThisPcModel, string pending, Func<string, bool> isInstalled) =>
        !aiTurnedOff && engineOffered && pendingInCatalog && routeServes
        // Someone already running another installed built-in model has made the choice this pick was for.
        && !(providerIsOnThisPc && currentOnThisPcModel.Length > 0 && currentOnThisPcModel != pending
             && isInstalled(currentOnThisPcModel));

    // An image prompt never runs on the built-in text engine; a built-in route set to another model is a choice.
    internal static bool Serves(PromptRoute route, string pending) =>
        !route.IsImage && (route.Provider != AIProvider.OnThisPc || route.Model.Length == 0 || route.Model == pending);
}
