/*
 * Chooses between text and image catalog queries; ImageGeneration is a second name for Image,
 * value 1.
 */
namespace EvlaVo.Services.AIEnhancement.Providers;

public enum ModelCatalogQuery
{
    Text,
    Image,
    ImageGeneration = Image,
}
