// Stand-in for Jotunn: mod items, recipes and status effects, put into every ObjectDB that wakes
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager s_instance;
        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomRecipe> Recipes = new List<CustomRecipe>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        public static ItemManager Instance
        {
            get { return s_instance ?? (s_instance = new ItemManager()); }
        }

        public bool AddItem(CustomItem customItem)
        {
            if (customItem.ItemPrefab == null)
            {
                Logger.LogWarning("Custom item has no prefab, not added");
                return false;
            }
            if (customItem.ItemDrop == null)
            {
                Logger.LogWarning("Custom item " + customItem.ItemPrefab.name + " has no ItemDrop component, not added");
                return false;
            }
            if (Items.Any(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Logger.LogWarning("Custom item " + customItem.ItemPrefab.name + " already added");
                return false;
            }
            Items.Add(customItem);
            return true;
        }

        public bool AddRecipe(CustomRecipe customRecipe)
        {
            if (customRecipe.Recipe == null)
            {
                Logger.LogWarning("Custom recipe has no Recipe, not added");
                return false;
            }
            if (Recipes.Any(r => r.Recipe.name == customRecipe.Recipe.name))
            {
                Logger.LogWarning("Custom recipe " + customRecipe.Recipe.name + " already added");
                return false;
            }
            Recipes.Add(customRecipe);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect.StatusEffect == null)
            {
                Logger.LogWarning("Custom status effect has no StatusEffect, not added");
                return false;
            }
            if (StatusEffects.Any(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Logger.LogWarning("Custom status effect " + customStatusEffect.StatusEffect.name + " already added");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            return true;
        }

        internal GameObject GetItemPrefab(string name)
        {
            CustomItem item = Items.FirstOrDefault(i => i.ItemPrefab != null && i.ItemPrefab.name == name);
            return item != null ? item.ItemPrefab : null;
        }

        // Called on ObjectDB.Awake and ObjectDB.CopyOtherDB; adding twice changes nothing.
        internal void RegisterInto(ObjectDB db)
        {
            foreach (CustomItem item in Items)
            {
                if (item.ItemPrefab != null && !db.m_items.Any(go => go != null && go.name == item.ItemPrefab.name))
                {
                    db.m_items.Add(item.ItemPrefab);
                }
            }
            foreach (CustomRecipe recipe in Recipes)
            {
                if (!db.m_recipes.Contains(recipe.Recipe)) db.m_recipes.Add(recipe.Recipe);
            }
            foreach (CustomStatusEffect effect in StatusEffects)
            {
                if (!db.m_StatusEffects.Contains(effect.StatusEffect)) db.m_StatusEffects.Add(effect.StatusEffect);
            }
        }
    }
}
