/*
 * Stand-in for the game API (not the game itself): the crock block and block entity that the jar
 * builds on, display blocks, and the meal mesh source.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace Vintagestory.GameContent
{
    public interface IContainedMeshSource
    {
        MeshData GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos forBlockPos);
        string GetMeshCacheKey(ItemSlot slot);
    }

    public class CookingRecipe
    {
        public string Code;
    }

    // A food container block; its contents live in the stack's attributes: "contents" (the
    // stacks), "recipeCode" (absent when none), "quantityServings" and "sealed".
    public class BlockCrock : Block
    {
        public void SetContents(string recipeCode, ItemStack containerStack, ItemStack[] stacks, float quantityServings = 1)
        {
            containerStack.Attributes.SetString("recipeCode", recipeCode);
            containerStack.Attributes.SetFloat("quantityServings", quantityServings);
            containerStack.Attributes["contents"] = stacks.Select(s => s?.Clone()).ToArray();
        }

        public ItemStack[] GetContents(IWorldAccessor world, ItemStack containerStack)
            => (containerStack?.Attributes["contents"] as ItemStack[])?.Select(s => s?.Clone()).ToArray() ?? new ItemStack[0];

        public ItemStack[] GetNonEmptyContents(IWorldAccessor world, ItemStack containerStack)
            => GetContents(world, containerStack).Where(s => s != null).ToArray();

        public float GetQuantityServings(IWorldAccessor world, ItemStack containerStack)
            => containerStack.Attributes.GetFloat("quantityServings");

        public string GetRecipeCode(IWorldAccessor world, ItemStack containerStack)
            => containerStack.Attributes.GetString("recipeCode");

        public bool IsEmpty(ItemStack containerStack) => GetNonEmptyContents(api?.World, containerStack).Length == 0;

        // has contents and no seal
        public bool IsFullAndUnsealed(ItemStack containerStack)
            => !IsEmpty(containerStack) && !containerStack.Attributes.GetBool("sealed");

        // the label drawn for the contents: a meal, or the first content's code
        public AssetLocation LabelForContents(string recipeCode, ItemStack[] contents)
            => recipeCode != null ? new AssetLocation("meal") : contents?.FirstOrDefault()?.Collectible.Code;

        // the block's own shape, tesselated
        public MeshData GenMesh(ICoreClientAPI capi, AssetLocation labelLoc, Vec3f rot)
        {
            var shape = Vintagestory.API.Common.Shape.TryGet(capi, new AssetLocation(Shape.Base.Domain, "shapes/" + Shape.Base.Path + ".json"));
            capi.Tesselator.TesselateShape(this, shape, out var mesh);
            return mesh;
        }

        public virtual string GetMeshCacheKey(ItemSlot slot) => Code.ToString();

        public virtual bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot, IPlayer byPlayer, BlockSelection blockSel) => false;
    }

    public class BlockEntityContainer : BlockEntity { }

    public class BlockEntityDisplay : BlockEntityContainer
    {
        public bool MeshesDirty;
        public void MarkMeshesDirty() => MeshesDirty = true;
    }

    // A placed crock: its contents in an inventory, taken from the placed stack, kept in the tree.
    public class BlockEntityCrock : BlockEntityContainer
    {
        protected List<ItemSlot> inventory = new List<ItemSlot>();
        public string RecipeCode;
        public float QuantityServings;
        public bool Sealed;

        private void Fill(ItemStack[] contents) => inventory = contents.Select(s => (ItemSlot)new DummySlot(s)).ToList();

        public override void OnBlockPlaced(ItemStack byItemStack = null)
        {
            if (byItemStack?.Collectible is not BlockCrock crock) return;
            Fill(crock.GetNonEmptyContents(Api.World, byItemStack));
            RecipeCode = crock.GetRecipeCode(Api.World, byItemStack);
            QuantityServings = crock.GetQuantityServings(Api.World, byItemStack);
            Sealed = byItemStack.Attributes.GetBool("sealed");
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving)
        {
            Fill(tree["contents"] as ItemStack[] ?? new ItemStack[0]);
            RecipeCode = tree.GetString("recipeCode");
            QuantityServings = tree.GetFloat("quantityServings");
            Sealed = tree.GetBool("sealed");
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            tree["contents"] = inventory.Where(s => !s.Empty).Select(s => s.Itemstack.Clone()).ToArray();
            tree.SetString("recipeCode", RecipeCode);
            tree.SetFloat("quantityServings", QuantityServings);
            tree.SetBool("sealed", Sealed);
        }
    }

    // Builds the plain meal mesh that food containers take their look from.
    public class MealMeshCache : ModSystem
    {
        // a flat top quad (uvs 0..1) first, then one small upright quad standing on it
        public MeshData GenMealMesh(CookingRecipe recipe, ItemStack[] contents)
        {
            var m = new MeshData();
            m.AddVertex(0.3125f, 0.25f, 0.3125f, 0, 0);
            m.AddVertex(0.6875f, 0.25f, 0.3125f, 1, 0);
            m.AddVertex(0.6875f, 0.25f, 0.6875f, 1, 1);
            m.AddVertex(0.3125f, 0.25f, 0.6875f, 0, 1);
            m.AddVertex(0.4f, 0.25f, 0.5f, 0, 0);
            m.AddVertex(0.6f, 0.25f, 0.5f, 1, 0);
            m.AddVertex(0.6f, 0.35f, 0.5f, 1, 1);
            m.AddVertex(0.4f, 0.35f, 0.5f, 0, 1);
            m.AddRenderPass(0);
            m.AddRenderPass(0);
            return m;
        }

        public static bool ContentsRotten(ItemStack[] contents) => contents.Any(s => s?.Collectible.Code.Path == "rot");
    }
}
