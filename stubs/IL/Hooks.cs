// Stand-in for the generated IL hooks (IL.*): each event adds a manipulator that the stand-in game
// runs over the hooked method's real IL (see RoR2/Interactables.cs).
using System.Collections.Generic;
using MonoMod.Cil;

namespace IL.RoR2
{
    public static class ShopTerminalBehavior
    {
        internal static readonly List<ILContext.Manipulator> generateNewPickupServer_bool = new();
        public static event ILContext.Manipulator GenerateNewPickupServer_bool
        {
            add { generateNewPickupServer_bool.Add(value); global::RoR2.ShopTerminalBehavior.patched = null; }
            remove { generateNewPickupServer_bool.Remove(value); global::RoR2.ShopTerminalBehavior.patched = null; }
        }
    }
}
