/*
 * Represents a node in the shop menu. A node is either a favorites list, which has no children and
 * the Favorite type, or a category whose children are built recursively from a flat category list
 * by matching ParentItemGroupId. IsParent walks that subtree depth first to tell whether an id
 * appears anywhere below this node.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DorbeVel.Client.Services;

using Weegbaas.Food.Shop.Client;

namespace DorbeVel.Client.Models
{
    public class ShopMenuItem
    {
        public IReadOnlyCollection<ShopMenuItem> Children { get; }

        public string? Description { get; set; }

        public string Fragment { get; }

        public int Id { get; }

        public string? Image { get; set; }

        public string Name { get; }

        public int? ParentId { get; }

        public ShopMenuItemType Type { get; }


        /// <summary>
        /// The list gets an empty read-only child collection, so IsParent on it always returns
        /// false.
        /// </summary>
        public ShopMenuItem(ShopFavorites list)
        {
            if (list == null)
                throw new ArgumentNullException(nameof(list));

            Children = new List<ShopMenuItem>().AsReadOnly();
            Id = list.Id;
            Name = list.Name;
            Type = ShopMenuItemType.Favorite;
            Fragment = UrlHelper.CreateSafeLink(list.Name);
        }

        /// <summary>
        /// This constructor never sets Type, so it keeps the enum's default value.
        /// </summary>
        public ShopMenuItem(ShopCategory category, IEnumerable<ShopCategory> categories)
        {
            if (category == null)
                throw new ArgumentNullException(nameof(category));

            if (categories == null)
                throw new ArgumentNullException(nameof(categories));

            // Each node rescans the full list for its children. Parent ids must not form a cycle,
            // or construction recurses until the stack overflows.
            Children = categories.Where(c => c.ParentItemGroupId == category.Id)
                                    .Select(c => new ShopMenuItem(c, categories)).ToList().AsReadOnly();
            Description = category.Description;
            Id = category.Id;
            Image = category.Files != null && category.Files.Any()
                                    ? category.Files.First().FilePath
                                    : null;
            Name = category.Name;
            ParentId = category.ParentItemGroupId;
            Fragment = UrlHelper.CreateSafeLink(category.Name);
        }

        /// <summary>
        /// Only descendants count, so passing this node's own id returns false unless that id also
        /// appears lower in the tree.
        /// </summary>
        public bool IsParent(int id)
        {
            if (Children != null) {
                foreach (ShopMenuItem item in Children) {
                    if (item.Id == id || item.IsParent(id))
                        return true;
                }
            }

            return false;
        }
    }
}
