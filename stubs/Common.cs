/*
 * Stand-in for the game API (not the game itself): collectibles, stacks, slots, block entities and
 * the side APIs, with plain defaults for the hooks that the mod overrides.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;

namespace Vintagestory.API.Common
{
    public enum EnumAppSide { Server, Client }
    public enum EnumMergePriority { DirectMerge, ConfirmedMerge }
    public enum EnumMouseButton { Left }
    public enum EnumModifierKey { None }
    public enum EnumTransitionType { Perish, Dry }
    public enum EnumHandHandling { NotHandled }

    public interface ICoreAPI
    {
        IWorldAccessor World { get; }
        void RegisterBlockClass(string className, Type blockType);
        void RegisterBlockEntityClass(string className, Type blockEntityType);
    }

    public interface IWorldAccessor
    {
        EnumAppSide Side { get; }
        Block GetBlock(AssetLocation code);
    }

    public interface ILogger { void Warning(string format, params object[] args); }
    public interface IModLoader { T GetModSystem<T>(bool withInheritance = true) where T : ModSystem; }

    public interface IPlayer { IPlayerInventoryManager InventoryManager { get; } }
    public interface IPlayerInventoryManager { ItemSlot ActiveHotbarSlot { get; } }

    public abstract class ModSystem
    {
        public virtual void Start(ICoreAPI api) { }
    }

    public class TransitionState { }
    public class BlockSelection { }
    public class EntitySelection { }

    // "domain:path", compared by value; a code without a domain is in "game"
    public class AssetLocation
    {
        public readonly string Domain, Path;

        public AssetLocation(string domain, string path) { Domain = domain; Path = path; }
        public AssetLocation(string code) : this(code.Contains(':') ? code.Split(':')[0] : "game", code.Split(':').Last()) { }

        public string FirstCodePart() => Path.Split('-')[0];
        public string ToShortString() => Domain == "game" ? Path : ToString();
        public override string ToString() => Domain + ":" + Path;
        public override bool Equals(object obj) => obj is AssetLocation other && other.ToString() == ToString();
        public override int GetHashCode() => ToString().GetHashCode();
    }

    public class CompositeShape
    {
        public AssetLocation Base;
        public float rotateY;
    }

    public class CollectibleObject
    {
        protected ICoreAPI api;
        public AssetLocation Code;
        public JsonObject Attributes;
        public int MaxStackSize = 1;
        public readonly VariantDictionary Variant = new VariantDictionary();

        internal void Init(ICoreAPI coreApi) { api = coreApi; }

        // the code with one variant group set to another value
        public AssetLocation CodeWithVariant(string type, string value)
            => new AssetLocation(Code.Domain, Code.FirstCodePart() + string.Concat(Variant.Select(v => "-" + (v.Key == type ? value : v.Value))));

        public virtual int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack, EnumMergePriority priority)
            => sinkStack.Equals(api?.World, sourceStack, GlobalConstants.IgnoredStackAttributes)
                ? Math.Max(0, Math.Min(sourceStack.StackSize, MaxStackSize - sinkStack.StackSize)) : 0;

        public virtual void TryMergeStacks(ItemStackMergeOperation op)
        {
            int n = Math.Min(op.RequestedQuantity, GetMergableQuantity(op.SinkSlot.Itemstack, op.SourceSlot.Itemstack, op.CurrentPriority));
            if (n <= 0) return;
            op.SinkSlot.Itemstack.StackSize += op.SourceSlot.TakeOut(n).StackSize;
            op.MovedQuantity = n;
        }

        /// <summary>
        /// This stub gives an empty array, while the game works out the stack's transition states,
        /// such as perishing, from the collectible's transitionable properties.
        /// </summary>
        public virtual TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot) => new TransitionState[0];
        public virtual void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling) { }
        public virtual float GetContainingTransitionModifierContained(IWorldAccessor world, ItemSlot inSlot, EnumTransitionType transType) => 1f;
        public virtual string GetHeldItemName(ItemStack itemStack)
            => Lang.GetMatching(Code.Domain + ":" + (this is Block ? "block-" : "item-") + Code.Path);
        /// <summary>
        /// This stub writes nothing, whereas the game's base method adds tooltip lines such as the
        /// description and perish state.
        /// </summary>
        public virtual void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo) { }
        public virtual void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack, EnumItemRenderTarget target, ref ItemRenderInfo renderinfo) { }
        public virtual void OnUnloaded(ICoreAPI api) { }
    }

    public class VariantDictionary : System.Collections.Generic.Dictionary<string, string>
    {
        // gives null for a group the collectible doesn't have
        public new string this[string key] { get => TryGetValue(key, out var v) ? v : null; set => base[key] = value; }
    }

    public class Block : CollectibleObject
    {
        public string EntityClass;
        public CompositeShape Shape;
    }

    public class Item : CollectibleObject { }

    public class ItemStack
    {
        public CollectibleObject Collectible;
        public int StackSize;
        public ITreeAttribute Attributes = new TreeAttribute();

        public ItemStack(CollectibleObject collectible, int stackSize = 1) { Collectible = collectible; StackSize = stackSize; }

        public Block Block => Collectible as Block;
        public JsonObject ItemAttributes => Collectible.Attributes;

        public ItemStack Clone() => new ItemStack(Collectible, StackSize) { Attributes = Attributes.Clone() };

        public bool Equals(IWorldAccessor world, ItemStack sourceStack, params string[] ignoreAttributeSubTrees)
            => sourceStack != null && Collectible == sourceStack.Collectible
                && ((TreeAttribute)Attributes).Same((TreeAttribute)sourceStack.Attributes, ignoreAttributeSubTrees);

        public string GetName() => Collectible.GetHeldItemName(this);
    }

    public class ItemSlot
    {
        public ItemStack Itemstack;
        public int StackSize => Itemstack?.StackSize ?? 0;
        public bool Empty => Itemstack == null;

        // splits off up to quantity items; the slot empties when none are left
        public ItemStack TakeOut(int quantity)
        {
            var taken = Itemstack.Clone();
            taken.StackSize = Math.Min(quantity, Itemstack.StackSize);
            Itemstack.StackSize -= taken.StackSize;
            if (Itemstack.StackSize <= 0) Itemstack = null;
            return taken;
        }

        /// <summary>
        /// Does nothing in this stub, while in the game a slot's MarkDirty tells its inventory that
        /// the slot changed.
        /// </summary>
        public virtual void MarkDirty() { }

        // the inventory's direct merge of this slot's items onto the sink slot's stack
        public int TryPutInto(IWorldAccessor world, ItemSlot sinkSlot, int quantity)
        {
            // The sink stack is read without a check, so an empty sink slot throws here, while the
            // game's TryPutInto fills an empty sink slot and also asks both slots whether the move
            // is allowed.
            var sink = sinkSlot.Itemstack.Collectible;
            int mergable = sink.GetMergableQuantity(sinkSlot.Itemstack, Itemstack, EnumMergePriority.DirectMerge);
            if (mergable <= 0) return 0;
            var op = new ItemStackMergeOperation(world, EnumMouseButton.Left, 0, EnumMergePriority.DirectMerge, Math.Min(quantity, mergable))
                { SourceSlot = this, SinkSlot = sinkSlot };
            sink.TryMergeStacks(op);
            return op.MovedQuantity;
        }
    }

    public class DummySlot : ItemSlot
    {
        public DummySlot(ItemStack stack) { Itemstack = stack; }
    }

    public class ItemStackMergeOperation
    {
        public IWorldAccessor World;
        public EnumMergePriority CurrentPriority;
        public int RequestedQuantity, MovedQuantity;
        public ItemSlot SourceSlot, SinkSlot;

        public ItemStackMergeOperation(IWorldAccessor world, EnumMouseButton mouseButton, EnumModifierKey modifiers,
            EnumMergePriority currentPriority, int requestedQuantity)
        {
            World = world; CurrentPriority = currentPriority; RequestedQuantity = requestedQuantity;
        }
    }

    public class BlockEntity
    {
        public ICoreAPI Api;
        public Block Block;

        public virtual void OnBlockPlaced(ItemStack byItemStack = null) { }
        public virtual void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldForResolving) { }
        public virtual void ToTreeAttributes(ITreeAttribute tree) { }
        /// <summary>
        /// Does nothing here, while in the game it marks the block entity for syncing to clients.
        /// </summary>
        public virtual void MarkDirty(bool redrawOnClient = false, IPlayer skipPlayer = null) { }
        public virtual bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => false;
    }

    public class ShapeElement
    {
        public float[] From, To;
    }

    // a shape asset: cuboid elements in sixteenths of a block
    public class Shape
    {
        public ShapeElement[] Elements;

        // the shape file at the location, or null when there is none
        public static Shape TryGet(ICoreAPI api, AssetLocation location)
        {
            // Reads the file straight from the assets folder beside the program, whereas the game
            // loads shapes through its asset manager.
            string file = System.IO.Path.Combine(Vintagestory.API.GameHost.AssetsDir, location.Domain, location.Path);
            return File.Exists(file) ? JsonConvert.DeserializeObject<Shape>(File.ReadAllText(file)) : null;
        }
    }
}

namespace Vintagestory.API.Common.Entities
{
    public class EntityAgent
    {
        public Common.IWorldAccessor World;
    }
}
