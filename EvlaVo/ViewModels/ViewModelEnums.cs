/*
 * Declares view-model enums for API key status and license activity messages.
 */
namespace EvlaVo.ViewModels;

public enum ApiKeyStatus
{
    Unknown,
    Valid,
    Invalid,
}

public enum LicenseActivityKind
{
    Progress,
    Success,
    Failure,
}
