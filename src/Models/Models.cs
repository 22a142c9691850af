/*
 * Immutable records that carry character and shop item data; as records, two instances with equal
 * field values compare as equal.
 */
namespace NorraNor.Models
{
    public sealed record CharacterInfo(
        int Guid,
        string Name,
        int Level,
        int Race,
        int Class,
        string Guild,
        bool Online);

    public sealed record ShopItem(
        int ItemId,
        string Name,
        string Category,
        string Description,
        string Image,
        int PointCost,
        int TokenCost);
}
