// The host's part: starts the mod on both sides of the stand-in host, then takes one jar through
// pour, seal, name, tooltip, perish rate and mesh.
using System;
using System.Text;
using OblaTo;
using Vintagestory.API;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

var server = new GameHost().Start(new OblaToModSystem());
var client = (ClientGameHost)new ClientGameHost().Start(new OblaToModSystem());

var jar = new DummySlot(new ItemStack(server.GetBlock(new AssetLocation("oblato:canningjar-clean"))));
var carrots = new DummySlot(new ItemStack(server.GetItem(new AssetLocation("game:vegetable-carrot")), 10));
var lids = new DummySlot(new ItemStack(server.GetItem(new AssetLocation("oblato:jarlid-tin")), 4));
Console.WriteLine($"poured: {carrots.TryPutInto(server, jar, 10)} carrots");
Console.WriteLine($"lids used: {lids.TryPutInto(server, jar, 1)}");

var stack = jar.Itemstack;
var info = new StringBuilder();
stack.Collectible.GetHeldItemInfo(jar, info, server, false);
Console.WriteLine($"code: {stack.Collectible.Code}, sealed: {stack.Attributes.GetBool("sealed")}, servings: {stack.Attributes.GetFloat("quantityServings")}");
Console.WriteLine($"name: {stack.GetName()}");
Console.Write($"tooltip:\n{info}");
Console.WriteLine($"perish rate: {stack.Collectible.GetContainingTransitionModifierContained(server, jar, EnumTransitionType.Perish)}");

// the client gets the same stack, and meshes it as a display block would
var shown = new ItemStack(client.GetBlock(stack.Collectible.Code)) { Attributes = stack.Attributes.Clone() };
var mesh = ((IContainedMeshSource)shown.Collectible).GenMesh(new DummySlot(shown), null, null);
Console.WriteLine($"mesh vertices: {mesh.VerticesCount}");
