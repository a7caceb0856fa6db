/*
 * Stand-in for the game (not the game itself): a host per side that starts mods, fills the class
 * registries, loads the assets beside the program (lang, blocktypes, itemtypes) into collectibles of
 * the registered classes, and places blocks. The client side adds ingame errors, logging, a
 * tesselator (one box of quads per shape element) and mesh uploads.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;

namespace Vintagestory.API
{
    public class GameHost : ICoreAPI, IWorldAccessor
    {
        public static string AssetsDir => Path.Combine(AppContext.BaseDirectory, "assets");

        private static readonly JsonLoadSettings Comments = new JsonLoadSettings { CommentHandling = CommentHandling.Ignore };
        private readonly Dictionary<string, Type> blockClasses = new Dictionary<string, Type>();
        private readonly Dictionary<string, Type> blockEntityClasses = new Dictionary<string, Type>();
        private readonly Dictionary<AssetLocation, CollectibleObject> collectibles = new Dictionary<AssetLocation, CollectibleObject>();
        protected readonly List<ModSystem> mods = new List<ModSystem> { new MealMeshCache() };

        public virtual EnumAppSide Side => EnumAppSide.Server;
        public IWorldAccessor World => this;

        public void RegisterBlockClass(string className, Type blockType) => blockClasses[className] = blockType;
        public void RegisterBlockEntityClass(string className, Type blockEntityType) => blockEntityClasses[className] = blockEntityType;

        public Block GetBlock(AssetLocation code) => collectibles.GetValueOrDefault(code) as Block;
        public Item GetItem(AssetLocation code) => collectibles.GetValueOrDefault(code) as Item;

        // starts the mods, then loads every domain's assets
        public GameHost Start(params ModSystem[] modSystems)
        {
            mods.AddRange(modSystems);
            foreach (var mod in mods) mod.Start(this);
            foreach (var dir in Directory.GetDirectories(AssetsDir))
            {
                string domain = Path.GetFileName(dir);
                string lang = Path.Combine(dir, "lang", "en.json");
                if (File.Exists(lang))
                    foreach (var (key, text) in JObject.Parse(File.ReadAllText(lang), Comments)) Lang.Entries[domain + ":" + key] = (string)text;
                Load(dir, domain, "blocktypes");
                Load(dir, domain, "itemtypes");
            }
            return this;
        }

        // one collectible per variant, named code-value-value..., of the registered class
        private void Load(string dir, string domain, string kind)
        {
            if (!Directory.Exists(Path.Combine(dir, kind))) return;
            foreach (var file in Directory.GetFiles(Path.Combine(dir, kind), "*.json"))
            {
                var token = JToken.Parse(File.ReadAllText(file), Comments);
                foreach (var type in token is JArray all ? all : new JArray(token))
                {
                    IEnumerable<(string group, string state)[]> variants = new[] { new (string, string)[0] };
                    // Of the type's fields only variantgroups, class, code, attributes,
                    // maxstacksize, entityClass and shape are read, while the game also applies
                    // ByType properties and allowed or skipped variants.
                    foreach (var group in type["variantgroups"] ?? new JArray())
                        variants = variants.SelectMany(v => group["states"].Select(s => v.Append(((string)group["code"], (string)s)).ToArray())).ToList();
                    foreach (var variant in variants)
                    {
                        var cls = (string)type["class"];
                        // Item classes are looked up among block classes here, while the game
                        // keeps its own registry for item classes.
                        var c = (CollectibleObject)Activator.CreateInstance(cls != null ? blockClasses[cls] : kind == "blocktypes" ? typeof(Block) : typeof(Item));
                        c.Code = new AssetLocation(domain, (string)type["code"] + string.Concat(variant.Select(v => "-" + v.state)));
                        foreach (var (group, state) in variant) c.Variant[group] = state;
                        c.Attributes = type["attributes"] == null ? null : new JsonObject(type["attributes"]);
                        c.MaxStackSize = (int?)type["maxstacksize"] ?? 1;
                        if (c is Block block)
                        {
                            block.EntityClass = (string)type["entityClass"];
                            if (type["shape"] is JObject shape)
                                block.Shape = new CompositeShape { Base = new AssetLocation((string)shape["base"]), rotateY = (float?)shape["rotateY"] ?? 0 };
                        }
                        c.Init(this);
                        collectibles[c.Code] = c;
                    }
                }
            }
        }

        // creates the block's registered block entity for a block placed from the stack
        public BlockEntity PlaceBlock(ItemStack byItemStack)
        {
            var block = byItemStack.Block;
            // No block position is set here, unlike the game, which places the block entity at a
            // position in the world.
            var be = (BlockEntity)Activator.CreateInstance(blockEntityClasses[block.EntityClass]);
            be.Api = this;
            be.Block = block;
            be.OnBlockPlaced(byItemStack);
            return be;
        }
    }

    public class ClientGameHost : GameHost, ICoreClientAPI, ILogger, IModLoader, ITesselatorAPI, IRenderAPI
    {
        public (string Code, string Text) LastIngameError;
        public readonly List<CookingRecipe> CookingRecipes = new List<CookingRecipe>();

        public override EnumAppSide Side => EnumAppSide.Client;
        public ILogger Logger => this;
        public IModLoader ModLoader => this;
        public ITesselatorAPI Tesselator => this;
        public IRenderAPI Render => this;

        /// <summary>
        /// Only stores the error, while the game shows it to the player.
        /// </summary>
        public void TriggerIngameError(object sender, string errorCode, string text) => LastIngameError = (errorCode, text);
        public void Warning(string format, params object[] args) => Console.Error.WriteLine("[Warning] " + string.Format(format, args));
        public T GetModSystem<T>(bool withInheritance = true) where T : ModSystem => mods.OfType<T>().FirstOrDefault();
        public CookingRecipe GetCookingRecipe(string recipecode) => CookingRecipes.Find(r => r.Code == recipecode);
        /// <summary>
        /// Uploads nothing, unlike the game, which sends the mesh to the graphics card.
        /// </summary>
        public MultiTextureMeshRef UploadMultiTextureMesh(MeshData data) => new MultiTextureMeshRef();

        // six faces for each cuboid element, in block units
        public void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata)
        {
            // Makes one untextured box per top-level element, while the game's tesselator also
            // applies textures, element rotations and child elements.
            modeldata = new MeshData();
            foreach (var element in shape.Elements)
                for (int face = 0; face < 6; face++)
                {
                    int axis = face / 2, b = (axis + 1) % 3, c = (axis + 2) % 3;
                    for (int corner = 0; corner < 4; corner++)
                    {
                        var p = new float[3];
                        p[axis] = (face % 2 == 0 ? element.From : element.To)[axis] / 16f;
                        p[b] = (corner == 1 || corner == 2 ? element.To : element.From)[b] / 16f;
                        p[c] = (corner >= 2 ? element.To : element.From)[c] / 16f;
                        modeldata.AddVertex(p[0], p[1], p[2], corner == 1 || corner == 2 ? 1 : 0, corner >= 2 ? 1 : 0);
                    }
                    modeldata.AddRenderPass(0);
                }
        }
    }
}
