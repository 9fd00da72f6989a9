/*
 * Plain data containers for a built level. LevelGeometry holds the models, atlas pages, named
 * tiles, entities and diagnostic counters. Each ModelGeometry keeps separate render and collision
 * chunk lists. Each MeshChunk holds flat vertex, UV and triangle-index lists for one material.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QuakeLoader.Quake
{
    public sealed class MeshChunk
    {
        public const int MaxVerts = 65000;   // keeps a mesh under the 16-bit index limit
        public readonly List<Vec3> Verts = new List<Vec3>();
        public readonly List<float> Uvs = new List<float>();
        /// <summary>
        /// Entries index into Verts of the same chunk, which MaxVerts keeps within 16-bit range.
        /// </summary>
        public readonly List<int> Tris = new List<int>();
        public string Material;
        /// <summary>Per-animation-frame UVs.</summary>
        public List<float>[] FrameUvs;
        public int AnimPrimary;
        public string AnimName;
    }

    public sealed class ModelGeometry
    {
        public int Model;                    // *0 = world, *1..n = brush models
        public Entity Entity;                // owner, null for *0
        public readonly List<MeshChunk> Render = new List<MeshChunk>();
        public readonly List<MeshChunk> Collision = new List<MeshChunk>();
        public string Name;                  // *N or the entity classname
        public bool IsTrigger;
        /// <summary>
        /// Models start solid; only code that builds them can clear this.
        /// </summary>
        public bool Solid = true;
        public Vec3 Offset;
        public int Faces;
    }

    public sealed class RgbaImage
    {
        public string Name;
        public int Width, Height;
        public byte[] Pixels;                // tightly packed RGBA32
        public TextureKind Kind;
    }

    public sealed class LevelGeometry
    {
        public string MapName;
        /// <summary>
        /// Positions stay in Q1 units and are scaled by this factor: at 0.0254, a player start 64
        /// units up sits about 1.63 m up.
        /// </summary>
        public float MetersPerUnit;
        public Vec3 PlayerStart;             // Q1 units
        public float PlayerStartAngleDeg;
        public float MinY, MaxY;             // Q1 height range
        public readonly List<ModelGeometry> Models = new List<ModelGeometry>();
        public readonly List<RgbaImage> AtlasPages = new List<RgbaImage>();
        public readonly Dictionary<string, RgbaImage> Tiles = new Dictionary<string, RgbaImage>();
        public List<Entity> Entities;

        // Diagnostics
        public int LitFaces, SkyFaces, LiquidFaces, SkippedFaces, UnlitFaces, AnimatedFaces;
        /// <summary>
        /// Counts texels across atlas pages; a long avoids overflow when many 2048×2048 pages add
        /// up.
        /// </summary>
        public long AtlasTexels;
        public bool ColoredLight;
    }
}
