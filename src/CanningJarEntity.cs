/*
 * Works like a crock block entity that also remembers the jar's lid type through placement, saving
 * and loading. On the client it draws one cached mesh of the whole filled jar, built from an item
 * stack rebuilt from its own inventory. The cache is cleared whenever state is reloaded or a
 * client redraw is asked for, so the next tesselation builds it again.
 */
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace OblaTo
{
    public class CanningJarEntity : BlockEntityCrock
    {
        private MeshData jarMesh;
        private string jarLid;

        /// <summary>
        /// Rebuilds the stack this jar would be as an item, so the block can mesh it the same way
        /// as a held jar; inventory stacks are cloned rather than handed out.
        /// </summary>
        private ItemStack AsStack(CanningJarBlock block)
        {
            var stack = new ItemStack(block);

            var contents = new List<ItemStack>();
            for (int i = 0; i < inventory.Count; i++)
            {
                if (!inventory[i].Empty) contents.Add(inventory[i].Itemstack.Clone());
            }
            var arr = contents.ToArray();
            // An empty jar gets no contents attributes at all.
            if (arr.Length > 0)
            {
                block.SetContents(string.IsNullOrEmpty(RecipeCode) ? null : RecipeCode, stack, arr, QuantityServings);
            }

            if (Sealed)
            {
                stack.Attributes.SetBool("sealed", true);
                // A sealed jar with no recorded lid is shown with "tin".
                stack.Attributes.SetString("jarLid", jarLid ?? "tin");
            }

            return stack;
        }

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            base.OnBlockPlaced(byItemStack);
            jarLid = byItemStack?.Attributes?.GetString("jarLid");
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            base.FromTreeAttributes(tree, worldForResolving);
            jarLid = tree.GetString("jarLid");
            // Drops the cached mesh so the loaded contents are drawn anew.
            jarMesh = null;
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            if (jarLid != null) tree.SetString("jarLid", jarLid);
        }

        public override void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null)
        {
            base.MarkDirty(redrawOnClient, skipPlayer);
            if (redrawOnClient) jarMesh = null;
        }

        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator)
        {
            var block = Block as CanningJarBlock;
            // On the server, or on a block of another type, the crock's own rendering is used.
            if (block == null || Api is not ICoreClientAPI capi) return base.OnTesselation(mesher, tesselator);

            if (jarMesh == null)
            {
                jarMesh = block.BuildFullMesh(capi, AsStack(block));
                float yrot = block.Shape?.rotateY ?? 0f;
                // With rotateY 90 the mesh turns 90 degrees about the block centre (0.5, 0, 0.5).
                if (jarMesh != null && yrot != 0f)
                    jarMesh.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, yrot * GameMath.DEG2RAD, 0f);
            }

            if (jarMesh == null) return false;
            mesher.AddMeshData(jarMesh);
            return true;
        }
    }
}
