/*
 * Exercises the mod's canning jar blocks, jar lids and placed jar entity against a server GameHost
 * and a ClientGameHost, each started once with OblaToModSystem and shared by every test. Small
 * helpers build item slots, pre-filled jars, inventory-style merges, clicks on a jar held in a
 * display and contained meshes, and the facts drive the blocks through these. Covered behaviour
 * runs from pouring food by servings and sealing with lids, through the timed sterile state and
 * perish modifiers, to names, tooltips, mesh geometry, mesh caching and save/load of a placed jar.
 * Tests set jar attributes directly to reach states without playing through them.
 */
using System;
using System.Linq;
using System.Text;
using OblaTo;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Xunit;

public class JarTests
{
    const string Carrot = "game:vegetable-carrot";
    /// <summary>
    /// Both hosts are static, so assets load once and later facts see any state earlier ones leave
    /// on these hosts; in-game error checks use Client because only it records LastIngameError.
    /// </summary>
    static readonly GameHost Server = new GameHost().Start(new OblaToModSystem());
    static readonly ClientGameHost Client = (ClientGameHost)new ClientGameHost().Start(new OblaToModSystem());

    /// <summary>
    /// Wall-clock Unix milliseconds, the same scale the tests read and write in the jar's
    /// sterileUntil attribute.
    /// </summary>
    static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    static DummySlot Slot(GameHost host, string code, int size = 1)
    {
        var loc = new AssetLocation(code);
        // The block lookup is tried first and the item lookup only when it yields null; casting
        // the block to CollectibleObject gives both sides of ?? one type.
        return new DummySlot(new ItemStack((CollectibleObject)host.GetBlock(loc) ?? host.GetItem(loc), size));
    }

    // a jar of the state holding a 4-item portion of the food and that many servings
    static DummySlot Jar(GameHost host, string state, string food = null, float servings = 0)
    {
        var jar = Slot(host, "oblato:canningjar-" + state);
        // The recipe code is null, so the jar holds plain food rather than a meal; a 4-item
        // portion is stored whatever the servings value.
        if (food != null) ((BlockCrock)jar.Itemstack.Collectible).SetContents(null, jar.Itemstack, new[] { Slot(host, food, 4).Itemstack }, servings);
        return jar;
    }

    static CanningJarBlock Block(ItemSlot jar) => (CanningJarBlock)jar.Itemstack.Collectible;
    static ITreeAttribute Attrs(ItemSlot jar) => jar.Itemstack.Attributes;

    // the direct merge as the inventory does it: how many fit, then the merge itself
    static (int mergable, int moved) Merge(GameHost host, ItemSlot source, ItemSlot jar)
    {
        // A result of (0, 0) is how the tests recognise a refused merge.
        int mergable = Block(jar).GetMergableQuantity(jar.Itemstack, source.Itemstack, EnumMergePriority.DirectMerge);
        var op = new ItemStackMergeOperation(host, EnumMouseButton.Left, 0, EnumMergePriority.DirectMerge, source.StackSize)
            { SourceSlot = source, SinkSlot = jar };
        Block(jar).TryMergeStacks(op);
        return (mergable, op.MovedQuantity);
    }

    /// <summary>
    /// Test player whose InventoryManager is itself, so code reading the held slot through the
    /// inventory manager gets ActiveHotbarSlot.
    /// </summary>
    class Player : IPlayer, IPlayerInventoryManager
    {
        public ItemSlot ActiveHotbarSlot { get; set; }
        public IPlayerInventoryManager InventoryManager => this;
    }

    static bool Click(ItemSlot jar, ItemSlot held, BlockEntityDisplay display)
        => Block(jar).OnContainedInteractStart(display, jar, new Player { ActiveHotbarSlot = held }, null);

    /// <summary>
    /// Null atlas and position arguments: only vertex data is inspected.
    /// </summary>
    static MeshData Mesh(ItemStack stack) => ((IContainedMeshSource)stack.Collectible).GenMesh(new DummySlot(stack), null, null);

    [Fact]
    public void StartLoadsJarBlocksAndLids()
    {
        foreach (var state in new[] { "clean", "filled", "sterile", "sterilefilled" })
        {
            var block = Assert.IsType<CanningJarBlock>(Server.GetBlock(new AssetLocation("oblato:canningjar-" + state)));
            // All four fill/sterile variants must share the block entity class, so a placed jar's
            // entity survives variant swaps.
            Assert.Equal("OblaToCanningJar", block.EntityClass);
        }
        foreach (var metal in new[] { "tin", "copper" })
        {
            var lid = Server.GetItem(new AssetLocation("oblato:jarlid-" + metal));
            Assert.True(lid.Attributes["jarLid"].AsBool());
            Assert.Equal(metal, lid.Variant["metal"]);
        }
    }

    [Fact]
    public void PouringFoodFillsTheJarByServings()
    {
        var jar = Jar(Server, "clean");
        var carrots = Slot(Server, Carrot, 10);
        // Ten carrots make 2.5 servings, so one serving is 4 items, yet the stored stack stays a
        // single 4-item portion.
        Assert.Equal((10, 10), Merge(Server, carrots, jar));
        Assert.Equal("oblato:canningjar-filled", Block(jar).Code.ToString());
        Assert.Equal(4, Assert.Single(Block(jar).GetNonEmptyContents(Server, jar.Itemstack)).StackSize);
        Assert.Equal(2.5f, Attrs(jar).GetFloat("quantityServings"));

        var more = Slot(Server, Carrot, 20);
        // One more carrot adds a quarter serving: 2.5 + 0.25 = 2.75.
        Assert.Equal(1, more.TryPutInto(Server, jar, 1));
        Assert.Equal((19, 2.75f), (more.StackSize, Attrs(jar).GetFloat("quantityServings")));
        // The jar caps at 6 servings: (6 - 2.75) × 4 = 13 carrots fit, leaving 6 of the 19 in the
        // source.
        Assert.Equal(13, more.TryPutInto(Server, jar, 20));
        Assert.Equal(6f, Attrs(jar).GetFloat("quantityServings"));
    }

    [Fact]
    public void PouringIsRefusedForOtherFoodFullSealedOrMealJars()
    {
        var sealedJar = Jar(Server, "filled", Carrot, 2.5f);
        Attrs(sealedJar).SetBool("sealed", true);
        var mealJar = Jar(Server, "filled", Carrot, 2.5f);
        Attrs(mealJar).SetString("recipeCode", "vegetablestew");
        // Turnips into a carrot jar, carrots into a jar already at the 6-serving cap, then the
        // sealed and meal jars.
        var cases = new[] { (Jar(Server, "filled", Carrot, 2.5f), "game:vegetable-turnip"), (Jar(Server, "filled", Carrot, 6), Carrot),
            (sealedJar, Carrot), (mealJar, Carrot) };
        foreach (var (jar, food) in cases)
        {
            float servings = Attrs(jar).GetFloat("quantityServings");
            var source = Slot(Server, food, 8);
            Assert.Equal((0, 0), Merge(Server, source, jar));
            // A refused pour must leave both the source stack and the servings count untouched.
            Assert.Equal(8, source.StackSize);
            Assert.Equal(servings, Attrs(jar).GetFloat("quantityServings"));
        }
    }

    [Fact]
    public void LidSealsAFilledJarWithOneLid()
    {
        var jar = Jar(Server, "filled", Carrot, 2.5f);
        var lids = Slot(Server, "oblato:jarlid-copper", 3);
        // Only one of the three lids is taken, however many are offered.
        Assert.Equal(1, lids.TryPutInto(Server, jar, 3));
        Assert.Equal(2, lids.StackSize);
        Assert.True(Attrs(jar).GetBool("sealed"));
        Assert.Equal("copper", Attrs(jar).GetString("jarLid"));
        // Reading with a default of true proves sterileSeal was stored explicitly as false, not
        // merely absent.
        Assert.False(Attrs(jar).GetBool("sterileSeal", true));
    }

    [Fact]
    public void LidOntoEmptyOrSealedJarAndFatAreRefusedWithErrors()
    {
        var sealedJar = Jar(Client, "filled", Carrot, 2.5f);
        Attrs(sealedJar).SetBool("sealed", true);
        foreach (var jar in new[] { Jar(Client, "clean"), sealedJar })
        {
            // Reset between iterations so a stale error from an earlier case cannot satisfy the
            // assertion.
            Client.LastIngameError = default;
            Assert.Equal((0, 0), Merge(Client, Slot(Client, "oblato:jarlid-tin", 2), jar));
            Assert.Equal(("jaremptyorsealed", "The jar is empty or already sealed"), Client.LastIngameError);
        }
        var filled = Jar(Client, "filled", Carrot, 2.5f);
        Assert.Equal((0, 0), Merge(Client, Slot(Client, "game:fat", 2), filled));
        // Fat is neither food for the jar nor a lid, and the jar must stay unsealed.
        Assert.Equal("jarneedslid", Client.LastIngameError.Code);
        Assert.False(Attrs(filled).GetBool("sealed"));
    }

    [Fact]
    public void SterileWindowIsArmedOnTheServerAndExpires()
    {
        var jar = Jar(Server, "sterile");
        Block(jar).UpdateAndGetTransitionStates(Server, jar);
        // The window is about 300000 ms past arming; the lower bound allows up to a second between
        // arming and this check.
        Assert.InRange(Attrs(jar).GetLong("sterileUntil") - Now, 299000, 300000);
        Assert.Equal("oblato:canningjar-sterile", Block(jar).Code.ToString());

        var onClient = Jar(Client, "sterile");
        Block(onClient).UpdateAndGetTransitionStates(Client, onClient);
        // Updating on the client leaves the window unarmed.
        Assert.Equal(0, Attrs(onClient).GetLong("sterileUntil"));

        var touched = Jar(Server, "sterile");
        var handling = EnumHandHandling.NotHandled;
        // Picking up the jar on the server side also arms the window.
        Block(touched).OnHeldInteractStart(touched, new EntityAgent { World = Server }, null, null, true, ref handling);
        Assert.NotEqual(0, Attrs(touched).GetLong("sterileUntil"));

        // Moving the deadline into the past makes the next update revert the jar to clean and
        // clear the timestamp.
        Attrs(jar).SetLong("sterileUntil", Now - 1);
        Block(jar).UpdateAndGetTransitionStates(Server, jar);
        Assert.Equal("oblato:canningjar-clean", Block(jar).Code.ToString());
        Assert.Equal(0, Attrs(jar).GetLong("sterileUntil"));
    }

    [Fact]
    public void FillingAndSealingASterileJarSwapsItsVariant()
    {
        var jar = Jar(Server, "sterile");
        // Eight carrots are two servings; a sterile jar becomes sterilefilled rather than filled.
        Assert.Equal(8, Slot(Server, Carrot, 8).TryPutInto(Server, jar, 8));
        Assert.Equal("oblato:canningjar-sterilefilled", Block(jar).Code.ToString());
        Assert.Equal(1, Slot(Server, "oblato:jarlid-tin").TryPutInto(Server, jar, 1));
        // Sealing a sterile-filled jar returns it to the ordinary filled variant and keeps the
        // sterility only in the sterileSeal flag.
        Assert.Equal("oblato:canningjar-filled", Block(jar).Code.ToString());
        Assert.True(Attrs(jar).GetBool("sterileSeal"));
    }

    [Fact]
    public void ClickingAJarOnDisplaySealsItOrPoursFood()
    {
        var display = new BlockEntityDisplay();
        var jar = Jar(Server, "filled", Carrot, 2.5f);
        var lids = Slot(Server, "oblato:jarlid-copper", 2);
        Assert.True(Click(jar, lids, display));
        Assert.Equal(1, lids.StackSize);
        Assert.Equal("copper", Attrs(jar).GetString("jarLid"));
        // Sealing through the display must flag its meshes for rebuild so the lid shows.
        Assert.True(display.MeshesDirty);

        var empty = Jar(Server, "clean");
        var carrots = Slot(Server, Carrot, 8);
        Assert.True(Click(empty, carrots, new BlockEntityDisplay()));
        Assert.True(carrots.Empty);
        // All eight carrots go in: 8 / 4 = 2 servings.
        Assert.Equal(2f, Attrs(empty).GetFloat("quantityServings"));
    }

    [Fact]
    public void ClickingAJarOnDisplayWithTheWrongItemShowsErrors()
    {
        // Each case pairs a jar, the held item and the error code expected from the click.
        var cases = new[]
        {
            (Jar(Client, "clean"), "oblato:jarlid-tin", "jaremptyorsealed"),
            (Jar(Client, "filled", Carrot, 2.5f), "game:fat", "jarneedslid"),
            (Jar(Client, "filled", Carrot, 6), Carrot, "jarfullorother"),
            (Jar(Client, "filled", "game:vegetable-turnip", 2.5f), Carrot, "jarfullorother"),
        };
        foreach (var (jar, held, error) in cases)
        {
            Client.LastIngameError = default;
            // A refused click still counts as handled, so the held item is not used elsewhere.
            Assert.True(Click(jar, Slot(Client, held, 4), new BlockEntityDisplay()));
            Assert.Equal(error, Client.LastIngameError.Code);
        }
    }

    [Fact]
    public void PerishRateFallsOnlyWhenSealedSterile()
    {
        var jar = Jar(Server, "filled", Carrot, 3);
        float Rate(EnumTransitionType type) => Block(jar).GetContainingTransitionModifierContained(Server, jar, type);
        // An open jar and a sealed but non-sterile jar get the same 0.85 factor; only a sterile
        // seal drops it.
        Assert.Equal(0.85f, Rate(EnumTransitionType.Perish));
        Attrs(jar).SetBool("sealed", true);
        Assert.Equal(0.85f, Rate(EnumTransitionType.Perish));
        Attrs(jar).SetBool("sterileSeal", true);
        Assert.Equal(0.025f, Rate(EnumTransitionType.Perish));
        Attrs(jar).SetString("recipeCode", "vegetablestew");
        // A meal in a sterile-sealed jar gets a lower factor than plain food, while drying stays
        // unmodified at 1.
        Assert.Equal(0.010f, Rate(EnumTransitionType.Perish));
        Assert.Equal(1f, Rate(EnumTransitionType.Dry));
    }

    [Fact]
    public void JarNameFollowsItsContents()
    {
        var meal = Jar(Server, "filled");
        // The recipe code turns these contents into a meal, which changes the name below.
        Block(meal).SetContents("vegetablestew", meal.Itemstack, new[] { Slot(Server, Carrot, 4).Itemstack }, 1);
        Assert.Equal("Canning Jar", Jar(Server, "clean").Itemstack.GetName());
        Assert.Equal("Canning Jar of Carrot", Jar(Server, "filled", Carrot, 1).Itemstack.GetName());
        Assert.Equal("Canning Jar of Rotten Food", Jar(Server, "filled", "game:rot", 1).Itemstack.GetName());
        // The meal name is expected to contain the in-container lang key of the recipe as it
        // stands.
        Assert.Equal("Canning Jar of mealrecipe-name-vegetablestew-in-container", meal.Itemstack.GetName());
    }

    [Fact]
    public void TooltipShowsLidAndSterility()
    {
        string Info(ItemSlot jar)
        {
            var text = new StringBuilder();
            Block(jar).GetHeldItemInfo(jar, text, Server, false);
            return text.ToString();
        }
        var jar = Jar(Server, "filled", Carrot, 3);
        Attrs(jar).SetBool("sealed", true);
        Attrs(jar).SetString("jarLid", "copper");
        Assert.Contains("Lid: Copper", Info(jar));
        // A lid alone does not make the seal sterile; the wording switches once sterileSeal is
        // set.
        Assert.Contains("Sealed, not sterile", Info(jar));
        Attrs(jar).SetBool("sterileSeal", true);
        Assert.Contains("Sealed sterile", Info(jar));

        var sterile = Jar(Server, "sterile");
        Attrs(sterile).SetLong("sterileUntil", Now + 1500);
        // About 1500 ms left is expected to read as 2 seconds.
        Assert.Contains("Sterile for 2 s", Info(sterile));
    }

    [Fact]
    public void JarMeshHoldsAFoodCylinderAndTheLid()
    {
        int body = Mesh(Jar(Client, "clean").Itemstack).VerticesCount;
        // The empty jar body is 24 vertices, a box of six four-vertex faces.
        Assert.Equal(24, body);
        // The food top rises linearly from 0.0375 with servings over the 6-serving cap: 3 servings
        // gives 0.0375 + 0.3375 × 0.5 = 0.20625, 6 gives 0.375.
        foreach (var (servings, level) in new[] { (3f, 0.0375f + 0.3375f * 0.5f), (6f, 0.375f) })
        {
            var mesh = Mesh(Jar(Client, "filled", Carrot, servings).Itemstack);
            // The food vertices are taken as the first VerticesCount minus 24, ahead of the body.
            var food = Enumerable.Range(0, mesh.VerticesCount - body).Select(i => (x: mesh.xyz[i * 3], y: mesh.xyz[i * 3 + 1], z: mesh.xyz[i * 3 + 2])).ToList();
            // Every food vertex stays inside a 0.14 radius around the block centre and below the
            // jar's inner height.
            Assert.All(food, v => Assert.True(Math.Sqrt((v.x - 0.5) * (v.x - 0.5) + (v.z - 0.5) * (v.z - 0.5)) <= 0.14 && v.y <= 0.4151));
            Assert.Contains(food, v => Math.Abs(v.y - level) < 1e-4);
        }

        var open = Jar(Client, "filled", Carrot, 3);
        var sealedJar = Jar(Client, "filled", Carrot, 3);
        Attrs(sealedJar).SetBool("sealed", true);
        Attrs(sealedJar).SetString("jarLid", "copper");
        // A copper lid adds a 24-vertex lid box; a gold lid adds nothing.
        Assert.Equal(Mesh(open.Itemstack).VerticesCount + 24, Mesh(sealedJar.Itemstack).VerticesCount);
        Attrs(sealedJar).SetString("jarLid", "gold");
        Assert.Equal(Mesh(open.Itemstack).VerticesCount, Mesh(sealedJar.Itemstack).VerticesCount);
    }

    [Fact]
    public void MeshCacheKeyAndUploadsFollowTheLook()
    {
        var jar = Jar(Client, "filled", Carrot, 3);
        string Key(ItemSlot slot) => ((IContainedMeshSource)Block(slot)).GetMeshCacheKey(slot);
        var fuller = Jar(Client, "filled", Carrot, 6);
        var sealedJar = Jar(Client, "filled", Carrot, 3);
        Attrs(sealedJar).SetBool("sealed", true);
        // Equal look gives equal keys, while servings, the sealed flag alone and the lid each
        // change the key.
        Assert.Equal(Key(jar), Key(Jar(Client, "filled", Carrot, 3)));
        Assert.NotEqual(Key(jar), Key(fuller));
        Assert.NotEqual(Key(jar), Key(sealedJar));
        Attrs(sealedJar).SetString("jarLid", "copper");
        Assert.NotEqual(Key(jar), Key(sealedJar));

        MultiTextureMeshRef Render(ItemSlot slot)
        {
            var info = new ItemRenderInfo();
            Block(slot).OnBeforeRender(Client, slot.Itemstack, EnumItemRenderTarget.Gui, ref info);
            return info.ModelRef;
        }
        var first = Render(jar);
        // Jars whose keys match share one uploaded model reference, and a different look uploads
        // another.
        Assert.Same(first, Render(Jar(Client, "filled", Carrot, 3)));
        var other = Render(fuller);
        Assert.NotSame(first, other);
        Block(jar).OnUnloaded(Client);
        // Unloading disposes every cached model, not only the jar's own.
        Assert.True(first.Disposed && other.Disposed);
    }

    [Fact]
    public void PlacedJarKeepsItsLidAndDrawsTheWholeJarTurned()
    {
        // A private host keeps the rotateY change made below off the shared Client's block.
        var client = (ClientGameHost)new ClientGameHost().Start(new OblaToModSystem());
        var stack = Jar(client, "filled", Carrot, 3).Itemstack;
        stack.Attributes.SetBool("sealed", true);
        stack.Attributes.SetString("jarLid", "copper");
        var placed = Assert.IsType<CanningJarEntity>(client.PlaceBlock(stack));
        // Placing copies the stack's servings into the entity.
        Assert.Equal(3f, placed.QuantityServings);

        var tree = new TreeAttribute();
        placed.ToTreeAttributes(tree);
        var loaded = new CanningJarEntity { Api = client, Block = placed.Block };
        loaded.FromTreeAttributes(tree, client);
        var saved = new TreeAttribute();
        loaded.ToTreeAttributes(saved);
        // The lid survives a save, a load into a fresh entity and a second save.
        Assert.Equal("copper", saved.GetString("jarLid"));

        var pool = new TerrainMeshPool();
        Assert.True(loaded.OnTesselation(pool, client));
        var mesh = Assert.Single(pool.Meshes);
        // The placed jar draws the same vertices as the held jar, lid included.
        Assert.Equal(Mesh(stack).VerticesCount, mesh.VerticesCount);

        loaded.Block.Shape.rotateY = 90;
        loaded.OnTesselation(pool, client);
        // Changing rotation alone reuses the cached mesh; only MarkDirty forces a rebuild.
        Assert.Same(mesh, pool.Meshes[1]);
        loaded.MarkDirty(true);
        loaded.OnTesselation(pool, client);
        var turned = pool.Meshes[2];
        for (int i = 0; i < mesh.VerticesCount; i++)
        {
            // A 90° turn about the block centre maps x to z and z to 1 - x; a vertex at (0.6, y,
            // 0.5) becomes (0.5, y, 0.4).
            Assert.Equal(0.5f + (mesh.xyz[i * 3 + 2] - 0.5f), turned.xyz[i * 3], 4);
            Assert.Equal(0.5f - (mesh.xyz[i * 3] - 0.5f), turned.xyz[i * 3 + 2], 4);
        }

        tree.SetFloat("quantityServings", 6);
        loaded.FromTreeAttributes(tree, client);
        loaded.OnTesselation(pool, client);
        // Reloading with 6 servings raises the food top to the full 0.375 level.
        Assert.Contains(Enumerable.Range(0, pool.Meshes[3].VerticesCount), i => Math.Abs(pool.Meshes[3].xyz[i * 3 + 1] - 0.375f) < 1e-4);
    }
}
