// Stand-in for the generated method hooks (On.*): each event adds a hook that the stand-in game's
// method wraps around its original, the last added outermost.
using System.Collections.Generic;

namespace On.RoR2
{
    public static class HealthComponent
    {
        public delegate void orig_TakeDamage(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamage(orig_TakeDamage orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly List<hook_TakeDamage> takeDamage = new();
        public static event hook_TakeDamage TakeDamage { add => takeDamage.Add(value); remove => takeDamage.Remove(value); }
        public delegate void orig_TakeDamageProcess(global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        public delegate void hook_TakeDamageProcess(orig_TakeDamageProcess orig, global::RoR2.HealthComponent self, global::RoR2.DamageInfo damageInfo);
        internal static readonly List<hook_TakeDamageProcess> takeDamageProcess = new();
        public static event hook_TakeDamageProcess TakeDamageProcess { add => takeDamageProcess.Add(value); remove => takeDamageProcess.Remove(value); }
        public delegate void orig_UpdateLastHitTime(global::RoR2.HealthComponent self, float damageValue, global::UnityEngine.Vector3 damagePosition, bool damageIsSilent, global::UnityEngine.GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage);
        public delegate void hook_UpdateLastHitTime(orig_UpdateLastHitTime orig, global::RoR2.HealthComponent self, float damageValue, global::UnityEngine.Vector3 damagePosition, bool damageIsSilent, global::UnityEngine.GameObject attacker, bool delayedDamage, bool firstHitOfDelayedDamage);
        internal static readonly List<hook_UpdateLastHitTime> updateLastHitTime = new();
        public static event hook_UpdateLastHitTime UpdateLastHitTime { add => updateLastHitTime.Add(value); remove => updateLastHitTime.Remove(value); }
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        internal static readonly List<hook_Heal> heal = new();
        public static event hook_Heal Heal { add => heal.Add(value); remove => heal.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class Inventory
    {
        public delegate int orig_GetItemCount_ItemDef(global::RoR2.Inventory self, global::RoR2.ItemDef itemDef);
        public delegate int hook_GetItemCount_ItemDef(orig_GetItemCount_ItemDef orig, global::RoR2.Inventory self, global::RoR2.ItemDef itemDef);
        internal static readonly List<hook_GetItemCount_ItemDef> getItemCount_ItemDef = new();
        public static event hook_GetItemCount_ItemDef GetItemCount_ItemDef { add => getItemCount_ItemDef.Add(value); remove => getItemCount_ItemDef.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class CharacterBody
    {
        public delegate void orig_OnInventoryChanged(global::RoR2.CharacterBody self);
        public delegate void hook_OnInventoryChanged(orig_OnInventoryChanged orig, global::RoR2.CharacterBody self);
        internal static readonly List<hook_OnInventoryChanged> onInventoryChanged = new();
        public static event hook_OnInventoryChanged OnInventoryChanged { add => onInventoryChanged.Add(value); remove => onInventoryChanged.Remove(value); }
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        internal static readonly List<hook_RecalculateStats> recalculateStats = new();
        public static event hook_RecalculateStats RecalculateStats { add => recalculateStats.Add(value); remove => recalculateStats.Remove(value); }
        public delegate void orig_Start(global::RoR2.CharacterBody self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.CharacterBody self);
        internal static readonly List<hook_Start> start = new();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class FootstepHandler
    {
        public delegate void orig_Footstep_AnimationEvent(global::RoR2.FootstepHandler self, global::UnityEngine.AnimationEvent animationEvent);
        public delegate void hook_Footstep_AnimationEvent(orig_Footstep_AnimationEvent orig, global::RoR2.FootstepHandler self, global::UnityEngine.AnimationEvent animationEvent);
        internal static readonly List<hook_Footstep_AnimationEvent> footstep_AnimationEvent = new();
        public static event hook_Footstep_AnimationEvent Footstep_AnimationEvent { add => footstep_AnimationEvent.Add(value); remove => footstep_AnimationEvent.Remove(value); }
    }
}

namespace On.RoR2
{
    public static class SceneDirector
    {
        public delegate void orig_Start(global::RoR2.SceneDirector self);
        public delegate void hook_Start(orig_Start orig, global::RoR2.SceneDirector self);
        internal static readonly List<hook_Start> start = new();
        public static event hook_Start Start { add => start.Add(value); remove => start.Remove(value); }
    }
}

namespace On.RoR2.UI.MainMenu
{
    public static class MainMenuController
    {
        public delegate void orig_Awake(global::RoR2.UI.MainMenu.MainMenuController self);
        public delegate void hook_Awake(orig_Awake orig, global::RoR2.UI.MainMenu.MainMenuController self);
        internal static readonly List<hook_Awake> awake = new();
        public static event hook_Awake Awake { add => awake.Add(value); remove => awake.Remove(value); }
    }
}

namespace On.RoR2.Items
{
    public static class ContagiousItemManager
    {
        public delegate void orig_Init();
        public delegate void hook_Init(orig_Init orig);
        internal static readonly List<hook_Init> init = new();
        public static event hook_Init Init { add => init.Add(value); remove => init.Remove(value); }
    }
}

namespace On.EntityStates
{
    public static class BaseCharacterMain
    {
        public delegate void orig_FixedUpdate(global::EntityStates.BaseCharacterMain self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::EntityStates.BaseCharacterMain self);
        internal static readonly List<hook_FixedUpdate> fixedUpdate = new();
        public static event hook_FixedUpdate FixedUpdate { add => fixedUpdate.Add(value); remove => fixedUpdate.Remove(value); }
    }
}
