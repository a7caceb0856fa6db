/*
 * Stand-in for the game API (not the game itself): the client side's meshes, tesselator and mesh
 * uploads, doing real geometry but drawing nothing.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public enum EnumItemRenderTarget { Gui }

    public interface ICoreClientAPI : ICoreAPI
    {
        ILogger Logger { get; }
        IModLoader ModLoader { get; }
        ITesselatorAPI Tesselator { get; }
        IRenderAPI Render { get; }
        void TriggerIngameError(object sender, string errorCode, string text);
        CookingRecipe GetCookingRecipe(string recipecode);
    }

    public interface ITesselatorAPI { void TesselateShape(CollectibleObject collObj, Shape shape, out MeshData modeldata); }
    public interface IRenderAPI { MultiTextureMeshRef UploadMultiTextureMesh(MeshData data); }
    public interface ITerrainMeshPool { void AddMeshData(MeshData data); }
    public interface ITextureAtlasAPI { }

    public class TerrainMeshPool : ITerrainMeshPool
    {
        public readonly List<MeshData> Meshes = new List<MeshData>();
        public void AddMeshData(MeshData data) => Meshes.Add(data);
    }

    public class MultiTextureMeshRef : IDisposable
    {
        public bool Disposed;
        /// <summary>
        /// Dispose only sets the flag in this stub, while the game's mesh ref also frees the mesh
        /// it uploaded to the graphics card.
        /// </summary>
        public void Dispose() => Disposed = true;
    }

    public class ItemRenderInfo
    {
        public MultiTextureMeshRef ModelRef;
    }

    // Quads of four vertices each: positions, uvs, and per-face arrays with their counts.
    public class MeshData
    {
        public float[] xyz = new float[0];
        public float[] Uv = new float[0];
        public short[] RenderPasses = new short[0];
        public int RenderPassCount;
        public byte[] XyzFaces;
        public int XyzFacesCount;
        public byte[] ClimateColorMapIds;
        public bool[] FrostableBits;
        public int ColorMapIdsCount;

        public int VerticesCount => xyz.Length / 3;

        private static T[] Put<T>(T[] array, int index, T value)
        {
            if ((array?.Length ?? 0) <= index) Array.Resize(ref array, index + 1);
            array[index] = value;
            return array;
        }

        public void AddVertex(float x, float y, float z, float u, float v)
        {
            int i = VerticesCount;
            xyz = Put(Put(Put(xyz, i * 3, x), i * 3 + 1, y), i * 3 + 2, z);
            Uv = Put(Put(Uv, i * 2, u), i * 2 + 1, v);
        }

        public void AddRenderPass(short renderPass) => RenderPasses = Put(RenderPasses, RenderPassCount++, renderPass);
        public void AddXyzFace(byte face) => XyzFaces = Put(XyzFaces, XyzFacesCount++, face);
        /// <summary>
        /// The season map index is dropped here, unlike the game's MeshData, which also stores it
        /// in its SeasonColorMapIds array.
        /// </summary>
        public void AddColorMapIndex(int climateMapIndex, int seasonMapIndex)
            => ClimateColorMapIds = Put(ClimateColorMapIds, ColorMapIdsCount++, (byte)climateMapIndex);
        public void AddColorMapIndex(int climateMapIndex, int seasonMapIndex, bool frostable)
        {
            FrostableBits = Put(FrostableBits, ColorMapIdsCount, frostable);
            AddColorMapIndex(climateMapIndex, seasonMapIndex);
        }

        // no vertices; the stand-in's meshes carry no per-face arrays beyond render passes
        public MeshData EmptyClone() => new MeshData();

        public MeshData Clone()
        {
            var copy = EmptyClone();
            copy.AddMeshData(this);
            return copy;
        }

        public void AddMeshData(MeshData data) => AddMeshData(data, face => true);

        // adds the faces that the filter keeps, each with its four vertices
        public void AddMeshData(MeshData data, Func<int, bool> faceFilter)
        {
            for (int face = 0; face < data.VerticesCount / 4; face++)
            {
                if (!faceFilter(face)) continue;
                for (int v = face * 4; v < face * 4 + 4; v++)
                    AddVertex(data.xyz[v * 3], data.xyz[v * 3 + 1], data.xyz[v * 3 + 2], data.Uv[v * 2], data.Uv[v * 2 + 1]);
                if (face < data.RenderPassCount) AddRenderPass(data.RenderPasses[face]);
            }
        }

        private MeshData Each(Func<float, float, float, (float, float, float)> move)
        {
            for (int i = 0; i < VerticesCount; i++)
                (xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]) = move(xyz[i * 3], xyz[i * 3 + 1], xyz[i * 3 + 2]);
            return this;
        }

        public MeshData Translate(float x, float y, float z) => Each((a, b, c) => (a + x, b + y, c + z));

        public MeshData Scale(Vec3f origin, float scaleX, float scaleY, float scaleZ)
            => Each((x, y, z) => (origin.X + (x - origin.X) * scaleX, origin.Y + (y - origin.Y) * scaleY, origin.Z + (z - origin.Z) * scaleZ));

        // turns about the origin by radians around x, then y, then z
        public MeshData Rotate(Vec3f origin, float radX, float radY, float radZ) => Each((x, y, z) =>
        {
            x -= origin.X; y -= origin.Y; z -= origin.Z;
            Turn(ref y, ref z, radX);
            Turn(ref z, ref x, radY);
            Turn(ref x, ref y, radZ);
            return (x + origin.X, y + origin.Y, z + origin.Z);
        });

        private static void Turn(ref float a, ref float b, float rad)
        {
            float cos = (float)Math.Cos(rad), sin = (float)Math.Sin(rad);
            (a, b) = (a * cos - b * sin, a * sin + b * cos);
        }
    }
}
