/*
 * Names the two legal documents the pages can show.
 */
namespace EvlaVo.Views.Pages;

public enum LegalDocument
{
    Eula,
    Privacy,
}
