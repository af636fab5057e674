/*
 * Holds setup helpers for projectile ghosts and for single-recipe crafting definitions. The ghost
 * setters store the prefab both directly and as a direct reference, with the address fields
 * cleared. The NewCraftableDef overloads differ only in whether each ingredient and the result are
 * items or equipment. Each returns null if any argument is missing. Otherwise it builds one recipe
 * from the two ingredients, names it, and appends it to RobAssets.craftableDefs, which the content
 * pack reads during static loading.
 */
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace SolreFen.Modules
{
    internal static class Helpers
    {
        /// <summary>
        /// Objects without a ProjectileController are left unchanged.
        /// </summary>
        public static void SetGhostPrefab(GameObject p, GameObject ghost)
        {
            ProjectileController pc = p.GetComponent<ProjectileController>();
            if (pc) SetGhostPrefab(pc, ghost);
        }
        public static void SetGhostPrefab(ProjectileController pc, GameObject ghost)
        {
            if (pc)
            {
                pc.ghostPrefab = ghost;
                pc.ghostPrefabAddress = null;
                // Both address fields are nulled and both reference fields are set to the same
                // prefab, with loadOnAssigned true, so the reference points only at the given
                // ghost.
                pc.ghostAssetOrDirectReference = new RoR2.ContentManagement.AssetOrDirectReference<GameObject> { address = null, _address = null, directRef = ghost, _directRef = ghost, loadOnAssigned = true };
            }
        }

        /// <summary>
        /// Item plus item gives an item. Unity's bool test treats destroyed objects as missing, so
        /// a null or destroyed def returns null without registering anything.
        /// </summary>
        internal static CraftableDef NewCraftableDef(ItemDef item1, ItemDef item2, ItemDef itemResult, int amount = 1)
        {
            if (!item1 || !item2 || !itemResult) return null;
            var recipe = ScriptableObject.CreateInstance<CraftableDef>();

            // Set the pickup
            recipe.pickup = itemResult;

            // Set up the recipe
            recipe.recipes = new Recipe[1];
            // Exactly one recipe is built, and amount is copied into it unchanged, with no check
            // for zero or negative values.
            recipe.recipes[0] = new Recipe();
            recipe.recipes[0].amountToDrop = amount;
            recipe.recipes[0].ingredients =
            [
                new() { pickup = item1 }, 
                new() { pickup = item2 }
            ];

            // Name the CraftableDef based on the item's name
            recipe.name = "cd" + item1.name + "To" + item2.name;

            // Adding the recipe to this shared list is what lets the content pack pick it up. The
            // name set above comes only from the ingredients: items named A and B give "cdAToB",
            // whatever the result is.
            RobAssets.craftableDefs.Add(recipe);

            return recipe;
        }

        /// <summary>
        /// Item plus item gives equipment, with the same steps and null handling as the first
        /// overload.
        /// </summary>
        internal static CraftableDef NewCraftableDef(ItemDef item1, ItemDef item2, EquipmentDef itemResult, int amount = 1)
        {
            if (!item1 || !item2 || !itemResult) return null;
            var recipe = ScriptableObject.CreateInstance<CraftableDef>();

            // Set the pickup
            recipe.pickup = itemResult;

            // Set up the recipe
            recipe.recipes = new Recipe[1];
            recipe.recipes[0] = new Recipe();
            recipe.recipes[0].amountToDrop = amount;
            recipe.recipes[0].ingredients =
            [
                new() { pickup = item1 }, 
                new() { pickup = item2 }
            ];

            // Name the CraftableDef based on the item's name
            recipe.name = "cd" + item1.name + "To" + item2.name;
            RobAssets.craftableDefs.Add(recipe);

            return recipe;
        }
        /// <summary>
        /// Item plus equipment gives an item. The item stays first in both the ingredient list and
        /// the name.
        /// </summary>
        internal static CraftableDef NewCraftableDef(ItemDef item1, EquipmentDef item2, ItemDef itemResult, int amount = 1)
        {
            if (!item1 || !item2 || !itemResult) return null;
            var recipe = ScriptableObject.CreateInstance<CraftableDef>();

            // Set the pickup
            recipe.pickup = itemResult;

            // Set up the recipe
            recipe.recipes = new Recipe[1];
            recipe.recipes[0] = new Recipe();
            recipe.recipes[0].amountToDrop = amount;
            recipe.recipes[0].ingredients =
            [
                new() { pickup = item1 }, 
                new() { pickup = item2 }
            ];

            // Name the CraftableDef based on the item's name
            recipe.name = "cd" + item1.name + "To" + item2.name;
            RobAssets.craftableDefs.Add(recipe);

            return recipe;
        }

        /// <summary>
        /// Item plus equipment gives equipment.
        /// </summary>
        internal static CraftableDef NewCraftableDef(ItemDef item1, EquipmentDef item2, EquipmentDef itemResult, int amount = 1)
        {
            if (!item1 || !item2 || !itemResult) return null;
            var recipe = ScriptableObject.CreateInstance<CraftableDef>();

            // Set the pickup
            recipe.pickup = itemResult;

            // Set up the recipe
            recipe.recipes = new Recipe[1];
            recipe.recipes[0] = new Recipe();
            recipe.recipes[0].amountToDrop = amount;
            recipe.recipes[0].ingredients =
            [
                new() { pickup = item1 }, 
                new() { pickup = item2 }
            ];

            // Name the CraftableDef based on the item's name
            recipe.name = "cd" + item1.name + "To" + item2.name;
            RobAssets.craftableDefs.Add(recipe);

            return recipe;
        }

        /// <summary>
        /// Equipment plus item gives equipment. The equipment comes first in both the ingredient
        /// list and the name.
        /// </summary>
        internal static CraftableDef NewCraftableDef(EquipmentDef item1, ItemDef item2, EquipmentDef itemResult, int amount = 1)
        {
            if (!item1 || !item2 || !itemResult) return null;
            var recipe = ScriptableObject.CreateInstance<CraftableDef>();

            // Set the pickup
            recipe.pickup = itemResult;

            // Set up the recipe
            recipe.recipes = new Recipe[1];
            recipe.recipes[0] = new Recipe();
            recipe.recipes[0].amountToDrop = amount;
            recipe.recipes[0].ingredients =
            [
                new() { pickup = item1 }, 
                new() { pickup = item2 }
            ];

            // Name the CraftableDef based on the item's name
            recipe.name = "cd" + item1.name + "To" + item2.name;
            RobAssets.craftableDefs.Add(recipe);

            return recipe;
        }

        /// <summary>
        /// Equipment plus item gives an item, with the same steps as the other overloads.
        /// </summary>
        internal static CraftableDef NewCraftableDef(EquipmentDef item1, ItemDef item2, ItemDef itemResult, int amount = 1)
        {
            if (!item1 || !item2 || !itemResult) return null;
            var recipe = ScriptableObject.CreateInstance<CraftableDef>();

            // Set the pickup
            recipe.pickup = itemResult;

            // Set up the recipe
            recipe.recipes = new Recipe[1];
            recipe.recipes[0] = new Recipe();
            recipe.recipes[0].amountToDrop = amount;
            recipe.recipes[0].ingredients =
            [
                new() { pickup = item1 }, 
                new() { pickup = item2 }
            ];

            // Name the CraftableDef based on the item's name
            recipe.name = "cd" + item1.name + "To" + item2.name;
            RobAssets.craftableDefs.Add(recipe);

            return recipe;
        }
    }
}
