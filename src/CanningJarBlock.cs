/*
 * Makes a storage crock that holds food, shows it as a jar with a food cylinder, and takes a lid
 * that seals it. Food and lids come in three ways: stack merges in an inventory, clicks on a jar
 * that sits in a display block, and the crock's own contents logic. Everything lives in the jar
 * stack's attributes: the contents, the serving count, sealed, jarLid, sterileSeal and the
 * sterileUntil deadline. UpdateState reads these and swaps the stack to the matching state variant
 * block. The perish modifier and the tooltips read the same attributes. On the client, a mesh is
 * built from the contents and fill level and cached under a key made from those same attributes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace OblaTo
{
    // a Storage Crock (BlockCrock) rendered as a jar. Its contents use the crock's usual contents
    // mechanic. A lid item seals it; a jar sealed while still in its sterile window spoils far slower.
    public class CanningJarBlock : BlockCrock, IContainedMeshSource
    {
        // how long a sterile jar stays sterile after it is first checked
        public const long SterileMs = 300000;   // 5 min

        /// <summary>
        /// Fixed conversion between item counts and servings: 4 poured items make 1 serving, and
        /// RoomFor, FillWithItems and the stored quantityServings all use it.
        /// </summary>
        private const int ItemsPerServing = 4;
        /// <summary>
        /// Uploaded item meshes per MeshKey string, filled by OnBeforeRender; the shown code frees
        /// them only in OnUnloaded.
        /// </summary>
        private readonly Dictionary<string, MultiTextureMeshRef> meshRefs = new Dictionary<string, MultiTextureMeshRef>();

        // height range of the food inside the jar, overridable from JSON (jarFloor / jarTop)
        private float Floor => Attributes?["jarFloor"].AsFloat(0.0375f) ?? 0.0375f;
        private float Top => Attributes?["jarTop"].AsFloat(0.375f) ?? 0.375f;

        // half width of the jar's inside, overridable from JSON (jarInnerHalf)
        private float InnerHalf => Attributes?["jarInnerHalf"].AsFloat(0.14f) ?? 0.14f;

        // radius of the food cylinder; jarInnerRadius overrides, defaulting to jarInnerHalf
        private float InnerRadius => Attributes?["jarInnerRadius"].AsFloat(InnerHalf)
            ?? InnerHalf;
        // servings a full jar holds
        private float Capacity => Attributes?["servingCapacity"].AsFloat(6f) ?? 6f;
        // the food cylinder's facet count (4 = square)
        private int Sides => Attributes?["jarSides"].AsInt(12) ?? 12;

        // folder of the block's shape, where its lid shapes sit
        private string ShapeFolder
        {
            get
            {
                // Returns everything before the last slash of the shape path, e.g. "a/b/c" gives
                // "a/b"; a path with no slash is returned whole.
                var path = Shape.Base.Path;
                int slash = path.LastIndexOf('/');
                return slash < 0 ? path : path.Substring(0, slash);
            }
        }

        /// <summary>
        /// Wall-clock UTC milliseconds, so the sterile window runs in real time, not game time, and
        /// keeps running while the stack is unloaded.
        /// </summary>
        private static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>
        /// A block with no state variant is treated as "clean", so it never counts as a sterile
        /// variant.
        /// </summary>
        private string State => Variant["state"] ?? "clean";
        private bool SterileVariant => State == "sterile" || State == "sterilefilled";

        // where the sterile window stands; arms it on first sight (server side)
        private long SterileLeft(IWorldAccessor world, ItemStack stack)
        {
            // Non-sterile variants and stacks without attributes report no time left, which
            // UpdateState reads as not sterile.
            if (!SterileVariant || stack?.Attributes == null) return 0;
            long until = stack.Attributes.GetLong("sterileUntil");
            // A zero deadline means the window was never armed; this is the first time the code
            // has seen the stack.
            if (until == 0)
            {
                // Only the server writes the deadline, so it is set once on the authoritative
                // stack; the client gets the full window back without storing anything.
                if (world != null && world.Side == EnumAppSide.Server)
                    stack.Attributes.SetLong("sterileUntil", Now + SterileMs);
                return SterileMs;
            }
            // Time left in milliseconds, floored at 0 once the deadline has passed, e.g. a
            // deadline 1200 ms from now returns 1200.
            return Math.Max(0, until - Now);
        }

        // swap the slot's stack to another state variant, keeping the contents
        private void SwapState(IWorldAccessor world, ItemSlot slot, string state)
        {
            // Looks up the sibling block whose code differs only in the state variant; if that
            // block or the slot's stack is missing, nothing changes.
            var block = world.GetBlock(CodeWithVariant("state", state));
            if (block == null || slot?.Itemstack == null) return;
            var next = new ItemStack(block, slot.Itemstack.StackSize);
            // The attributes are cloned onto the new stack, so the contents, servings, seal and
            // lid data carry over to the new variant.
            next.Attributes = slot.Itemstack.Attributes.Clone();
            // the non-sterile variants carry no countdown
            if (state == "clean" || state == "filled") next.Attributes.RemoveAttribute("sterileUntil");
            // Replacing the slot's stack is what moves ownership to the new variant block;
            // MarkDirty makes the slot sync.
            slot.Itemstack = next;
            slot.MarkDirty();
        }

        // which state variant this jar should be (server side): clean/filled, or their sterile
        // pair while its window runs and it is unsealed
        private void UpdateState(IWorldAccessor world, ItemSlot slot)
        {
            var stack = slot?.Itemstack;
            // Runs on the server only and only for a stack owned by this exact block; a stack that
            // was already swapped to another variant is left alone here.
            if (world == null || world.Side != EnumAppSide.Server || stack == null
                || stack.Collectible != this) return;

            bool filled = !IsEmpty(stack);
            bool sealed_ = stack.Attributes.GetBool("sealed");
            // Sterile needs all three: a sterile variant, no seal, and time left; the SterileLeft
            // call also arms the deadline the first time.
            bool sterile = SterileVariant && !sealed_ && SterileLeft(world, stack) > 0;
            string want = filled ? (sterile ? "sterilefilled" : "filled")
                                 : (sterile ? "sterile" : "clean");
            // A seal overrides the sterile choice, so a sealed jar is always clean or filled;
            // whether it was sealed sterile is kept in sterileSeal, not in the variant.
            if (sealed_) want = filled ? "filled" : "clean";

            // Only swaps when the wanted variant differs, e.g. an empty sterile jar whose deadline
            // has passed becomes "clean".
            if (want != State) SwapState(world, slot, want);
        }

        public override TransitionState[] UpdateAndGetTransitionStates(IWorldAccessor world, ItemSlot inslot)
        {
            // The state is corrected before transitions are computed, so an expired or newly
            // filled jar gets its proper variant first.
            UpdateState(world, inslot);

            // after a state swap the stack belongs to another variant: let that block handle it
            if (inslot.Itemstack?.Collectible is CanningJarBlock variantBlock && !ReferenceEquals(variantBlock, this))
                return variantBlock.UpdateAndGetTransitionStates(world, inslot);

            return base.UpdateAndGetTransitionStates(world, inslot);
        }

        // catch the state at the first touch too
        public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel,
            EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
        {
            base.OnHeldInteractStart(slot, byEntity, blockSel, entitySel, firstEvent, ref handHandling);
            // Runs after the base handling, so changes that handling made to the contents are
            // reflected in the variant.
            UpdateState(byEntity?.World, slot);
        }

        // ---- seal helpers ----------------------------------------------------------------------

        // an item with the jarLid attribute seals a jar; a crock seal (canSealCrock) is refused
        private static bool IsLid(ItemStack stack) => stack?.Collectible?.Attributes?["jarLid"].AsBool(false) == true;
        /// <summary>
        /// A lid is read from the collectible's attributes, while a crock seal is read from the
        /// stack's item attributes.
        /// </summary>
        private static bool IsFatSeal(ItemStack stack) => stack?.ItemAttributes?["canSealCrock"].AsBool(false) == true;

        private void CloseWithLid(IWorldAccessor world, ItemSlot jarSlot, ItemStack lid)
        {
            var stack = jarSlot.Itemstack;
            // Sterility is read before sterileUntil is removed two lines below; in the other order
            // every seal would count as non-sterile.
            bool sterile = SterileLeft(world, stack) > 0;
            stack.Attributes.SetBool("sealed", true);
            // The lid's metal variant is stored for the tooltip and the lid shape path; a lid
            // without that variant is stored as "tin".
            stack.Attributes.SetString("jarLid", lid.Collectible.Variant["metal"] ?? "tin");
            stack.Attributes.SetBool("sterileSeal", sterile);
            stack.Attributes.RemoveAttribute("sterileUntil");
            // A sealed jar always ends on the plain "filled" variant; a jar still in a sterile
            // filled variant swaps to it here.
            if (State != "filled" && world != null) SwapState(world, jarSlot, "filled");
        }

        // client-side ingame error with a translated message
        private void ShowIngameError(string code, string langKey)
        {
            (api as ICoreClientAPI)?.TriggerIngameError(this, code, Lang.Get(langKey));
        }

        // items marked crockable can be poured straight into the jar
        private static bool IsCrockable(ItemStack stack)
            => stack?.Collectible?.Attributes?["crockable"].AsBool(false) == true;

        // how many more items of this food the jar will take: 0 if sealed, holding a meal, or
        // holding a different item; 4 items make one serving
        private int RoomFor(IWorldAccessor world, ItemStack jar, ItemStack food)
        {
            // Sealed jars and jars holding a cooked meal (a recipe code) take nothing.
            if (jar == null || food == null || jar.Attributes.GetBool("sealed")
                || GetRecipeCode(world, jar) != null) return 0;
            var existing = GetNonEmptyContents(world, jar);
            // Only one kind of item may be poured in, compared with the global ignored attributes,
            // so carrots cannot join turnips.
            if (existing != null && existing.Length > 0
                && !existing[0].Equals(world, food, GlobalConstants.IgnoredStackAttributes)) return 0;
            // Servings are counted only when contents exist, so an empty jar leaves the full
            // capacity open.
            float held = (existing == null || existing.Length == 0) ? 0f : GetQuantityServings(world, jar);
            // E.g. capacity 6 with 2.5 servings held gives (6 − 2.5) × 4 = 14 items; the +0.001
            // keeps a float result just under a whole number, such as 13.9999, from losing an
            // item.
            return Math.Max(0, (int)Math.Floor((Capacity - held) * ItemsPerServing + 0.001f));
        }

        // moves as many items as fit from the source into the jar, merged with its current content;
        // returns how many left the source stack
        private int FillWithItems(IWorldAccessor world, ItemSlot jarSlot, ItemSlot source, int max)
        {
            var stack = jarSlot.Itemstack;
            // Moves the smallest of three limits: the caller's maximum, the source stack size and
            // the free room; any of them at zero moves nothing.
            int n = Math.Min(Math.Min(max, source.StackSize), RoomFor(world, stack, source.Itemstack));
            if (n <= 0) return 0;

            // The items actually leave the source slot here, before they are merged into the jar.
            var taken = source.TakeOut(n);
            var nonEmpty = GetNonEmptyContents(world, stack);
            ItemStack merged;
            if (nonEmpty == null || nonEmpty.Length == 0)
            {
                merged = taken;
            }
            else
            {
                merged = nonEmpty[0].Clone();
                // The stored item is only a 4-item portion, so the real count is rebuilt from
                // servings, e.g. 2.5 servings gives a stack of 10.
                merged.StackSize = (int)Math.Round(GetQuantityServings(world, stack) * ItemsPerServing);
                var op = new ItemStackMergeOperation(world, EnumMouseButton.Left, 0,
                    EnumMergePriority.ConfirmedMerge, taken.StackSize);
                op.SourceSlot = new DummySlot(taken);
                op.SinkSlot = new DummySlot(merged);
                // The merge goes through the item's own TryMergeStacks on two dummy slots, so the
                // item's rules for combining stacks, such as blending transition state, apply to
                // the combined food.
                merged.Collectible.TryMergeStacks(op);
                merged = op.SinkSlot.Itemstack;
            }
            // E.g. 10 held plus 6 poured gives 16 items, which is stored as 4 servings.
            float servings = merged.StackSize / (float)ItemsPerServing;
            var portion = merged.Clone();
            portion.StackSize = ItemsPerServing;
            // The contents always hold a single 4-item portion, and the real amount lives in the
            // servings value passed alongside it.
            SetContents(null, stack, new[] { portion }, servings);
            source.MarkDirty();
            jarSlot.MarkDirty();
            // Filling an empty sterile jar moves it to "sterilefilled", and an empty clean one to
            // "filled".
            UpdateState(world, jarSlot);
            return n;
        }

        public override int GetMergableQuantity(ItemStack sinkStack, ItemStack sourceStack,
            EnumMergePriority priority)
        {
            // Lids, crock seals and food get their own rules only for a direct merge; every other
            // priority goes to the crock logic.
            if (priority == EnumMergePriority.DirectMerge)
            {
                if (IsLid(sourceStack))
                {
                    // A lid merges one at a time, and only into a jar that is full and unsealed;
                    // otherwise the client shows an error and nothing merges.
                    if (IsFullAndUnsealed(sinkStack)) return 1;
                    ShowIngameError("jaremptyorsealed", "oblato:ingameerror-jar-empty-or-sealed");
                    return 0;
                }
                if (IsFatSeal(sourceStack))
                {
                    ShowIngameError("jarneedslid", "oblato:ingameerror-jar-needs-lid");
                    return 0;
                }
                // Reports how much food the jar could take now, limited by the source stack size.
                if (IsCrockable(sourceStack))
                    return Math.Min(sourceStack.StackSize, RoomFor(api.World, sinkStack, sourceStack));
            }
            return base.GetMergableQuantity(sinkStack, sourceStack, priority);
        }

        public override void TryMergeStacks(ItemStackMergeOperation op)
        {
            // Mirrors GetMergableQuantity, so the merge does what that method promised.
            if (op.CurrentPriority == EnumMergePriority.DirectMerge)
            {
                var src = op.SourceSlot.Itemstack;
                if (IsLid(src))
                {
                    if (IsFullAndUnsealed(op.SinkSlot.Itemstack))
                    {
                        // The seal is written before the lid leaves the source, and MovedQuantity
                        // 1 tells the inventory that one lid was used.
                        CloseWithLid(op.World ?? api.World, op.SinkSlot, src);
                        op.MovedQuantity = 1;
                        op.SourceSlot.TakeOut(1);
                        op.SourceSlot.MarkDirty();
                        op.SinkSlot.MarkDirty();
                    }
                    return;
                }
                // Crock seals are refused with no change; the error was already shown during
                // GetMergableQuantity.
                if (IsFatSeal(src)) return;
                if (IsCrockable(src))
                {
                    // MovedQuantity is the real number of items poured, which can be less than the
                    // quantity requested.
                    op.MovedQuantity = FillWithItems(op.World ?? api.World, op.SinkSlot, op.SourceSlot,
                        op.RequestedQuantity);
                    return;
                }
            }
            base.TryMergeStacks(op);
        }

        // clicking a placed jar: a held lid seals a full unsealed jar, a crock seal is refused,
        // crockable food pours straight in
        public override bool OnContainedInteractStart(BlockEntityContainer be, ItemSlot slot,
            IPlayer byPlayer, BlockSelection blockSel)
        {
            // The held stack comes from the player's active hotbar slot, not from the slot passed
            // in, which is the jar inside the block entity.
            var held = byPlayer.InventoryManager.ActiveHotbarSlot;
            var heldStack = held?.Itemstack;
            if (IsLid(heldStack))
            {
                if (IsFullAndUnsealed(slot.Itemstack))
                {
                    // Only the server changes the jar and takes the lid; both sides then mark the
                    // slot, meshes and block entity dirty so the display redraws.
                    if (api.World.Side == EnumAppSide.Server)
                    {
                        CloseWithLid(api.World, slot, heldStack);
                        held.TakeOut(1);
                        held.MarkDirty();
                    }
                    slot.MarkDirty();
                    (be as BlockEntityDisplay)?.MarkMeshesDirty();
                    be.MarkDirty(true);
                }
                else
                {
                    ShowIngameError("jaremptyorsealed", "oblato:ingameerror-jar-empty-or-sealed");
                }
                // Returning true claims the click, so the base crock handling does not also run.
                return true;
            }
            if (IsFatSeal(heldStack))
            {
                ShowIngameError("jarneedslid", "oblato:ingameerror-jar-needs-lid");
                return true;
            }
            if (IsCrockable(heldStack))
            {
                // The check runs on both sides, so the client can show the error without waiting
                // for the server.
                if (RoomFor(api.World, slot.Itemstack, heldStack) <= 0)
                {
                    ShowIngameError("jarfullorother", "oblato:ingameerror-jar-full-or-other");
                    return true;
                }
                if (api.World.Side == EnumAppSide.Server)
                {
                    // Pours the whole held stack, or as much of it as fits.
                    FillWithItems(api.World, slot, held, heldStack.StackSize);
                    (be as BlockEntityDisplay)?.MarkMeshesDirty();
                    be.MarkDirty(true);
                }
                return true;
            }
            return base.OnContainedInteractStart(be, slot, byPlayer, blockSel);
        }

        // only a sterile seal slows spoiling much; a cooked meal slower still
        public override float GetContainingTransitionModifierContained(IWorldAccessor world,
            ItemSlot inSlot, EnumTransitionType transType)
        {
            // Only perishing is slowed; every other transition type runs at the normal rate.
            if (transType != EnumTransitionType.Perish) return 1f;
            var attrs = inSlot.Itemstack?.Attributes;
            // Both flags are needed: a jar sealed after its window closed gets no extra
            // protection.
            if (attrs != null && attrs.GetBool("sealed") && attrs.GetBool("sterileSeal"))
            {
                bool cookingToSomething = attrs.GetString("recipeCode") != null;
                // E.g. food that would spoil in 10 days lasts about 1000 days sealed with a recipe
                // code, or 400 days sealed without one.
                return cookingToSomething ? 0.010f : 0.025f;
            }
            // Every other case, including unsealed and non-sterile sealed jars, still spoils at
            // 85% of the normal rate.
            return 0.85f;
        }

        // an empty jar uses its block name; otherwise "<kind> of <contents>"
        public override string GetHeldItemName(ItemStack itemStack)
        {
            // Empty jars take their name from the block's own language key, built from the domain
            // and path.
            if (IsEmpty(itemStack)) return Lang.GetMatching(Code.Domain + ":block-" + Code.Path);
            string recipe = GetRecipeCode(api.World, itemStack);
            var contents = GetContents(api.World, itemStack);
            // A meal uses its recipe's in-container name; loose food uses the first content's
            // name, unless the contents are rotten.
            string name = recipe != null
                ? Lang.Get("mealrecipe-name-" + recipe + "-in-container")
                : (MealMeshCache.ContentsRotten(contents) ? Lang.Get("Rotten Food") : contents[0].GetName());
            // The key is built from the first code part plus "-of" and is given the contents'
            // name, so every jar kind needs its own entry.
            return Lang.Get(Code.Domain + ":" + Code.FirstCodePart() + "-of", name);
        }

        public override void GetHeldItemInfo(ItemSlot inSlot, StringBuilder dsc, IWorldAccessor world, bool withDebugInfo)
        {
            base.GetHeldItemInfo(inSlot, dsc, world, withDebugInfo);
            var attrs = inSlot.Itemstack?.Attributes;
            if (attrs == null) return;

            if (attrs.GetBool("sealed"))
            {
                // The lid metal is shown through a language key per metal, falling back to tin.
                string metal = Lang.Get("oblato:lidmetal-" + attrs.GetString("jarLid", "tin"));
                dsc.AppendLine(Lang.Get("oblato:jar-lid", metal));
                dsc.AppendLine(attrs.GetBool("sterileSeal")
                    ? "<font color=\"lightgreen\">" + Lang.Get("oblato:jar-sterile-sealed") + "</font>"
                    : "<font color=\"#ffaa66\">" + Lang.Get("oblato:jar-not-sterile") + "</font>");
            }
            else if (SterileVariant)
            {
                long until = attrs.GetLong("sterileUntil");
                // A deadline that is not yet armed still shows as sterile, but without a
                // countdown.
                if (until == 0 || until > Now)
                    dsc.AppendLine(Lang.Get("oblato:jar-sterile"));
                // Seconds are rounded up, so 1500 ms left shows as 2 and the countdown never reads
                // 0 while time remains.
                if (until > Now)
                    dsc.AppendLine("<font color=\"lightgreen\">"
                        + Lang.Get("oblato:jar-sterile-for", (int)Math.Ceiling((until - Now) / 1000.0))
                        + "</font>");
            }
        }

        // ---- meshing ---------------------------------------------------------------------------

        // cache key: jar kind, label, lid (or "open"), recipe, fill level and content codes
        private string MeshKey(ItemStack stack)
        {
            // Every value that changes the look goes into the key, so two stacks share a mesh only
            // when they would render the same.
            var contents = GetNonEmptyContents(api.World, stack);
            string recipe = stack.Attributes.GetString("recipeCode");
            var label = LabelForContents(recipe, contents);
            bool sealed_ = stack.Attributes.GetBool("sealed");
            var key = new StringBuilder(Code.FirstCodePart());
            key.Append('|').Append(label?.ToShortString());
            key.Append('|').Append(sealed_ ? stack.Attributes.GetString("jarLid", "tin") : "open");
            key.Append('|').Append(recipe);
            // Servings are rounded to one decimal, so small pours within the same tenth reuse the
            // cached mesh.
            key.Append('|').Append(Math.Round(stack.Attributes.GetDecimal("quantityServings"), 1));
            if (contents != null) foreach (var item in contents) key.Append('|').Append(item.Collectible.Code.ToShortString());
            return key.ToString();
        }

        /// <summary>
        /// The held-item and block-entity caches use the same key as the contained-mesh interface
        /// below.
        /// </summary>
        public override string GetMeshCacheKey(ItemSlot slot) => MeshKey(slot.Itemstack);

        // whole jar mesh, for use by other code
        internal MeshData BuildFullMesh(ICoreClientAPI capi, ItemStack stack) => BuildMesh(capi, stack);

        private MeshData BuildMesh(ICoreClientAPI capi, ItemStack stack)
        {
            // The mesh is built from the stack alone, so the same routine serves the held item and
            // jars sitting in a display block.
            var contents = GetNonEmptyContents(capi.World, stack);
            string recipe = stack.Attributes.GetString("recipeCode");
            // The base crock mesh for the label forms the jar body, and it is always present.
            var labelMesh = GenMesh(capi, LabelForContents(recipe, contents), null);
            MeshData food = null;
            if (contents != null && contents.Length > 0)
            {
                var m = GenFoodMesh(capi, recipe, contents,
                    (float)stack.Attributes.GetDecimal("quantityServings"));
                if (m != null) { SetFaceData(m); food = m; }
            }
            // The food mesh comes first and the jar body is appended to it; with no food, the jar
            // body alone is the mesh.
            if (food != null) food.AddMeshData(labelMesh);
            else food = labelMesh;
            if (stack.Attributes.GetBool("sealed"))
            {
                // lid shape by the lid's metal, next to the jar's own shape
                var shapePath = "shapes/" + ShapeFolder + "/lid-" + stack.Attributes.GetString("jarLid", "tin") + ".json";
                // A missing lid shape leaves the sealed jar drawn without a lid instead of
                // failing.
                var lidShape = Vintagestory.API.Common.Shape.TryGet(capi, new AssetLocation(Code.Domain, shapePath));
                if (lidShape != null)
                {
                    capi.Tesselator.TesselateShape(this, lidShape, out var lidMesh);
                    food.AddMeshData(lidMesh);
                }
            }
            return food;
        }

        // rebuild the per-face data so it matches the vertex count of the generated mesh
        private static void SetFaceData(MeshData m)
        {
            // Each quad has 4 vertices, so a 48-vertex mesh gets 12 per-face entries, all zero.
            int faces = m.VerticesCount / 4;
            m.RenderPassCount = 0;
            for (int i = 0; i < faces; i++) m.AddRenderPass(0);
            if (m.XyzFaces != null)
            {
                m.XyzFacesCount = 0;
                for (int i = 0; i < faces; i++) m.AddXyzFace(0);
            }
            if (m.ClimateColorMapIds != null)
            {
                m.ColorMapIdsCount = 0;
                for (int i = 0; i < faces; i++)
                {
                    // The overload is chosen by whether the mesh carries frostable bits, so the
                    // two per-face arrays stay the same length.
                    if (m.FrostableBits != null) m.AddColorMapIndex(0, 0, false);
                    else m.AddColorMapIndex(0, 0);
                }
            }
        }

        // food as a faceted cylinder filled to the serving level, textured from the stock meal
        // mesh's largest flat top quad, with the meal's raised parts scaled on top
        private MeshData GenFoodMesh(ICoreClientAPI capi, string recipeCode, ItemStack[] contents, float servings)
        {
            // The game's MealMeshCache mod system builds the normal meal mesh, which serves only
            // as a source of texture and shapes.
            var genner = capi.ModLoader.GetModSystem<MealMeshCache>(true);
            var recipe = recipeCode == null ? null : capi.GetCookingRecipe(recipeCode);
            MeshData meal;
            // If the meal mesh fails to build, a warning is logged and null is returned, so
            // BuildMesh draws the jar without food.
            try { meal = genner?.GenMealMesh(recipe, contents); }
            catch (Exception e)
            {
                capi.Logger.Warning("[oblato] no food mesh for jar contents {0}: {1}", recipeCode, e.Message);
                return null;
            }
            // At least one quad is needed to find a top surface to sample.
            if (meal == null || meal.VerticesCount < 4) return null;

            // fill height and cylinder size
            float t = GameMath.Clamp(servings / Math.Max(Capacity, 1f), 0.08f, 1f);
            // E.g. capacity 6 and 3 servings gives t = 0.5, so the height is 0.0375 + 0.3375 × 0.5
            // ≈ 0.206; any amount below 8% of capacity is drawn at 8%.
            float height = Floor + (Top - Floor) * t;
            // Slightly less than the inner radius, so the food sits inside the jar walls.
            float half = InnerRadius - 0.012f;
            // At least 4 facets, so a smaller jarSides value still draws a square.
            int sides = Math.Max(4, Sides);

            // the stock meal mesh's largest flat quad
            int best = -1;
            float bestArea = 0f;
            // Walks the meal mesh in groups of 4 vertices, one quad each.
            for (int quad = 0; quad < meal.VerticesCount / 4; quad++)
            {
                int v = quad * 4;
                // The first corner's height is the reference: the quad is flat only if all four
                // corners match it within 0.0001.
                float level = meal.xyz[v * 3 + 1];
                bool flat = true;
                float x0 = float.MaxValue, x1 = float.MinValue, z0 = float.MaxValue, z1 = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    int o = (v + i) * 3;
                    if (Math.Abs(meal.xyz[o + 1] - level) > 0.0001f) flat = false;
                    x0 = Math.Min(x0, meal.xyz[o]); x1 = Math.Max(x1, meal.xyz[o]);
                    z0 = Math.Min(z0, meal.xyz[o + 2]); z1 = Math.Max(z1, meal.xyz[o + 2]);
                }
                float area = (x1 - x0) * (z1 - z0);
                // Area is the quad's bounding box in x and z; a larger flat quad replaces the
                // current best, so the widest flat top wins.
                if (flat && area > bestArea) { bestArea = area; best = quad; }
            }

            // An empty clone keeps the meal's texture and mesh layout, so the quads added below
            // render like the meal.
            var m = meal.EmptyClone();
            if (best >= 0)
            {
                var top = meal.EmptyClone();
                // Copies only the chosen quad, so top holds exactly vertices 0 to 3.
                top.AddMeshData(meal, (int face) => face == best);

                // centre of the flat top
                float cx = 0f, cz = 0f;
                // The centre is the mean of the four corners; each corner is then sorted into a
                // quadrant around it.
                for (int i = 0; i < 4; i++)
                {
                    cx += top.xyz[i * 3] / 4f;
                    cz += top.xyz[i * 3 + 2] / 4f;
                }
                // side of each corner around the top's centre, and the uv of each quadrant
                var rightOfCx = new bool[4];
                var forwardOfCz = new bool[4];
                var uByQuadrant = new float[4];
                var vByQuadrant = new float[4];
                for (int i = 0; i < 4; i++)
                {
                    rightOfCx[i] = top.xyz[i * 3] > cx;
                    forwardOfCz[i] = top.xyz[i * 3 + 2] > cz;
                    // Quadrant index: bit 0 means right of the centre and bit 1 means forward of
                    // it, so 0 is left-back and 3 is right-forward; this matches Bilerp's order.
                    int q = (rightOfCx[i] ? 1 : 0) + (forwardOfCz[i] ? 2 : 0);
                    uByQuadrant[q] = top.Uv[i * 2];
                    vByQuadrant[q] = top.Uv[i * 2 + 1];
                }
                float minX = float.MaxValue, maxX = float.MinValue;
                float minZ = float.MaxValue, maxZ = float.MinValue;
                for (int i = 0; i < 4; i++)
                {
                    minX = Math.Min(minX, top.xyz[i * 3]); maxX = Math.Max(maxX, top.xyz[i * 3]);
                    minZ = Math.Min(minZ, top.xyz[i * 3 + 2]); maxZ = Math.Max(maxZ, top.xyz[i * 3 + 2]);
                }
                // A minimum of 0.01 prevents division by zero for a very thin top quad.
                float width = Math.Max(maxX - minX, 0.01f);
                float depth = Math.Max(maxZ - minZ, 0.01f);

                // Facet width of a regular polygon around radius half, e.g. half 0.128 with 12
                // sides gives 2 × 0.128 × tan(15°) ≈ 0.069.
                float facetWidth = 2f * half * (float)Math.Tan(Math.PI / sides);
                // The fraction of the top texture's width that one facet covers, capped at the
                // full texture.
                float segU = Math.Min(1f, facetWidth / width);
                float stackHeight = height - Floor;
                // Bands are about as tall as the texture is deep, e.g. 0.169 / 0.0625 = 2.7 minus
                // 0.05 rounds up to 3 bands; the 0.05 stops a tiny overshoot from adding a band.
                int stacks = Math.Max(1, (int)Math.Ceiling(stackHeight / depth - 0.05f));
                float stackV = stackHeight / stacks;
                // The fraction of the texture depth each band covers, capped at 1.
                float bandV = Math.Min(1f, stackV / depth);

                // walls: each facet is built from bands stacked up to the fill height, two-sided
                for (int facet = 0; facet < sides; facet++)
                {
                    // Facet directions are evenly spaced around the block centre at 0.5, 0.5.
                    double a = 2 * Math.PI * facet / sides;
                    float nx = (float)Math.Cos(a), nz = (float)Math.Sin(a);
                    float tx = -nz, tz = nx;                 // tangent along the facet
                    // Each facet samples a shifted texture window, kept below 1 − segU, so the
                    // pattern varies between facets but u + segU never goes past 1.
                    float uFacet = (facet * 0.37f) % Math.Max(1f - segU, 0.0001f);
                    for (int band = 0; band < stacks; band++)
                    {
                        float y0 = Floor + band * stackV;
                        float y1 = y0 + stackV;
                        // Even bands sample from the start of the texture and odd bands from its
                        // far end.
                        float vBand = band % 2 == 0 ? 0f : Math.Max(0f, 1f - bandV);
                        for (int layer = 0; layer < 2; layer++)
                        {
                            var quad = top.Clone();
                            // The second layer sits 0.01 further in and has its across sign
                            // flipped; the reversed corner order makes it face the other way,
                            // which gives the wall two sides.
                            float rr = half - layer * 0.01f;
                            for (int i = 0; i < 4; i++)
                            {
                                // Corners right of the top's centre go to one edge of the facet
                                // and the others go to the opposite edge.
                                float across = ((rightOfCx[i] ? 1 : -1) * (layer == 0 ? 1 : -1)) * facetWidth / 2f;
                                quad.xyz[i * 3] = 0.5f + nx * rr + tx * across;
                                // Forward corners become the top of the band and back corners its
                                // bottom.
                                quad.xyz[i * 3 + 1] = forwardOfCz[i] ? y1 : y0;
                                quad.xyz[i * 3 + 2] = 0.5f + nz * rr + tz * across;
                                // Each wall corner picks its uv inside the top quad's texture by
                                // interpolating between the four quadrant uvs.
                                float u = uFacet + (rightOfCx[i] ? segU : 0f);
                                float v = vBand + (forwardOfCz[i] ? 0f : bandV);
                                quad.Uv[i * 2] = Bilerp(uByQuadrant, u, v);
                                quad.Uv[i * 2 + 1] = Bilerp(vByQuadrant, u, v);
                            }
                            m.AddMeshData(quad);
                        }
                    }
                }

                // the top surface: strips across the cylinder's circle (one square for 4 sides)
                int rimCuts = sides == 4 ? 1 : 12;
                // Twelve strips approximate a round top; a square cylinder needs only one.
                for (int cut = 0; cut < rimCuts; cut++)
                {
                    float cu0 = -half + 2f * half * cut / rimCuts;
                    float cu1 = -half + 2f * half * (cut + 1) / rimCuts;
                    // The strip's outer edge sets the width, so every strip fits inside the
                    // circle.
                    float outerEdge = Math.Max(Math.Abs(cu0), Math.Abs(cu1));
                    float halfSpan = sides == 4 ? half
                        : (float)Math.Sqrt(Math.Max(half * half - outerEdge * outerEdge, 0f));
                    // For the outermost strips the outer edge lies on the circle, e.g. half 0.128
                    // gives 0 width; the midpoint of the strip is then used, scaled to 90%, which
                    // gives about 0.046.
                    if (halfSpan < 0.002f)   // avoid a zero-size strip at the edge
                    {
                        float mid = (Math.Abs(cu0) + Math.Abs(cu1)) / 2f;
                        halfSpan = (float)Math.Sqrt(Math.Max(half * half - mid * mid, 0f)) * 0.9f;
                    }
                    var quad = top.Clone();
                    for (int i = 0; i < 4; i++)
                    {
                        float across = rightOfCx[i] ? halfSpan : -halfSpan;
                        float front = forwardOfCz[i] ? cu1 : cu0;
                        // Top uvs map the strip's position onto the original top texture, clamped
                        // to stay inside it.
                        float u = GameMath.Clamp(0.5f + across / width, 0f, 1f);
                        float v = GameMath.Clamp(0.5f + front / depth, 0f, 1f);
                        quad.xyz[i * 3] = 0.5f + across;
                        quad.xyz[i * 3 + 1] = height;
                        quad.xyz[i * 3 + 2] = 0.5f + front;
                        quad.Uv[i * 2] = Bilerp(uByQuadrant, u, v);
                        quad.Uv[i * 2 + 1] = Bilerp(vByQuadrant, u, v);
                    }
                    m.AddMeshData(quad);
                }

                // the meal's faces that rise above its top, without duplicates, shrunk to fit
                // inside the cylinder and under the lid, and set on the food surface
                float levelY = top.xyz[1];
                // The starting scale fits the meal's widest side across the cylinder's diameter.
                float factor = 2f * half / Math.Max(width, depth);
                var peaks = meal.EmptyClone();
                var seen = new HashSet<string>();
                peaks.AddMeshData(meal, (int face) =>
                {
                    int v = face * 4;
                    bool risesOver = false;
                    var keys = new List<string>(4);
                    for (int i = 0; i < 4; i++)
                    {
                        int o = (v + i) * 3;
                        if (meal.xyz[o + 1] > levelY + 0.0005f) risesOver = true;
                        // Corners are rounded to 4 places and turned into text keys, so faces that
                        // share the same corners compare equal.
                        keys.Add($"{Math.Round(meal.xyz[o], 4)},{Math.Round(meal.xyz[o + 1], 4)},{Math.Round(meal.xyz[o + 2], 4)}");
                    }
                    if (!risesOver) return false;
                    // Sorting makes the key independent of corner order, so a face and its
                    // reversed twin are kept only once.
                    keys.Sort(StringComparer.Ordinal);
                    return seen.Add(string.Join(";", keys));
                });
                if (peaks.VerticesCount > 0)
                {
                    float maxRad = 0.0001f;
                    for (int i = 0; i < peaks.VerticesCount; i++)
                        maxRad = Math.Max(maxRad, Math.Max(Math.Abs(peaks.xyz[i * 3] - cx), Math.Abs(peaks.xyz[i * 3 + 2] - cz)));
                    // Shrinks further if any raised vertex would reach past the cylinder's radius
                    // from the top's centre.
                    factor = Math.Min(factor, half / maxRad);          // stay inside the cylinder
                    float maxRise = 0.0001f;
                    for (int i = 0; i < peaks.VerticesCount; i++)
                        maxRise = Math.Max(maxRise, peaks.xyz[i * 3 + 1] - levelY);
                    // Shrinks further so that the highest raised point stays within 0.04 above the
                    // jar's top level.
                    factor = Math.Min(factor, (Top + 0.04f - height) / maxRise);   // stay under the lid
                    peaks.Translate(-cx, -levelY, -cz);
                    peaks.Scale(new Vec3f(0, 0, 0), factor, factor, factor);
                    // The raised parts are moved to the origin of the top's centre and level,
                    // scaled there, and then set on the food surface at the block centre.
                    peaks.Translate(0.5f, height, 0.5f);
                    m.AddMeshData(peaks);
                }
            }
            // A mesh with no vertices becomes null, so BuildMesh falls back to the jar body alone.
            return m.VerticesCount > 0 ? m : null;
        }

        /// <summary>
        /// Bilinear blend of four corner values in quadrant order: tx moves from left to right and
        /// tz from back to forward.
        /// </summary>
        private static float Bilerp(float[] quad, float tx, float tz)
        {
            float xLow = quad[0] * (1 - tx) + quad[1] * tx;
            float xHigh = quad[2] * (1 - tx) + quad[3] * tx;
            return xLow * (1 - tz) + xHigh * tz;
        }

        /// <summary>
        /// Display blocks get the same mesh as BuildMesh; the target atlas and position are not
        /// used.
        /// </summary>
        MeshData IContainedMeshSource.GenMesh(ItemSlot slot, ITextureAtlasAPI targetAtlas, BlockPos forBlockPos)
            => BuildMesh(api as ICoreClientAPI, slot.Itemstack);

        string IContainedMeshSource.GetMeshCacheKey(ItemSlot slot) => MeshKey(slot.Itemstack);

        public override void OnBeforeRender(ICoreClientAPI capi, ItemStack itemstack,
            EnumItemRenderTarget target, ref ItemRenderInfo renderinfo)
        {
            string key = MeshKey(itemstack);
            // Meshes are built and uploaded once per key and then reused for every frame.
            if (!meshRefs.TryGetValue(key, out var mesh))
            {
                var data = BuildMesh(capi, itemstack);
                // turn the item mesh a quarter round
                data.Rotate(new Vec3f(0.5f, 0f, 0.5f), 0f, 4.712389f, 0f);
                mesh = capi.Render.UploadMultiTextureMesh(data);
                meshRefs[key] = mesh;
            }
            renderinfo.ModelRef = mesh;
        }

        public override void OnUnloaded(ICoreAPI api)
        {
            base.OnUnloaded(api);
            // Frees every uploaded mesh and clears the dictionary, so the cache does not hold
            // released meshes.
            foreach (var mesh in meshRefs.Values) mesh?.Dispose();
            meshRefs.Clear();
        }
    }
}
