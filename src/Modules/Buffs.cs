/*
 * Builds a BuffDef ScriptableObject from the given name, icon, color and flags, and registers it
 * with R2API's ContentAddition. It returns that same instance so callers can keep it for buff
 * checks, and it never attaches an elite.
 */
using RoR2;
using R2API;
using UnityEngine;

namespace SolreFen.Modules
{
    internal static class Buffs
    {
        internal static BuffDef AddNewBuff(string buffName, Sprite buffIcon, Color buffColor, bool canStack, bool isDebuff, bool isHidden = false, bool isCooldown = false)
        {
            BuffDef buffDef = ScriptableObject.CreateInstance<BuffDef>();

            buffDef.name = buffName;
            buffDef.buffColor = buffColor;
            buffDef.canStack = canStack;
            buffDef.isDebuff = isDebuff;
            buffDef.eliteDef = null;
            buffDef.iconSprite = buffIcon;
            buffDef.isHidden = isHidden;
            buffDef.isCooldown = isCooldown;

            ContentAddition.AddBuffDef(buffDef);
            return buffDef;
        }
    }
}
