/*
 * Defines an enum whose two values, Category and Favorite, classify shop menu items.
 */
namespace DorbeVel.Client.Models
{
    public enum ShopMenuItemType
    {
        Category,
        Favorite
    }
}
