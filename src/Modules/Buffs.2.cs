/*
 * Creates a buff definition from the given name, icon, colour and flags, with no elite attached,
 * registers it through R2API's content addition, and returns that same instance for the caller to
 * keep.
 */
using R2API;
using UnityEngine;

namespace SolreFen.Modules
{
    internal static class Buffs
    {
        internal static RoR2.BuffDef AddNewBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff, bool isHidden = false)
        {
            var buffDef = ScriptableObject.CreateInstance<RoR2.BuffDef>();
            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.eliteDef = null;
            buffDef.iconSprite = buffIcon;
            buffDef.isHidden = isHidden;

            ContentAddition.AddBuffDef(buffDef);

            return buffDef;
        }

    }
}
