/*
 * Registers the jar block class and its block entity class under one shared code.
 */
using Vintagestory.API.Common;

namespace OblaTo
{
    public class OblaToModSystem : ModSystem
    {
        public override void Start(ICoreAPI api)
        {
            api.RegisterBlockClass("OblaToCanningJar", typeof(CanningJarBlock));
            api.RegisterBlockEntityClass("OblaToCanningJar", typeof(CanningJarEntity));
        }
    }
}
