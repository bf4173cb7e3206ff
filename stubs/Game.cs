// Stand-in for the game: its islands, the AI's turn and its native site search, its units and its
// match. What the plug-in reads raw lies in native memory at the game's offsets; the managed
// members read and write that same memory.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes;
using Unity.Mathematics;

namespace DiceKingdoms.Game
{
    // 0 water, 2 and 6 land to build on, 1 and 4 ground that a wall ring passes over.
    public enum GroundTile { Water = 0, Cliff = 1, Grass = 2, Road = 4, Sand = 6 }

    // Proximity: the neighbours a type wants.
    public enum Wants { Nothing, Building, Nature }

    static unsafe class Native
    {
        // An array object: its length at 0x18, its items from 0x20.
        public static nint Array<T>(ReadOnlySpan<T> items) where T : unmanaged
        {
            var array = (byte*)NativeMemory.AllocZeroed((nuint)(0x20 + items.Length * sizeof(T)));
            *(int*)(array + 0x18) = items.Length;
            items.CopyTo(new Span<T>(array + 0x20, items.Length));
            return (nint)array;
        }

        public static T[] Items<T>(nint array) where T : unmanaged
            => array == 0 ? [] : new ReadOnlySpan<T>((byte*)array + 0x20, *(int*)((byte*)array + 0x18)).ToArray();

        public static Span<int> Ints(nint at, int count) => new((void*)at, count);
    }

    public sealed class IslandStatistics { public Storage Storage = new(); }
    public sealed class Storage { public Stock stored; }
    public struct Stock { public int hammer; }

    public sealed class BuildData : Il2CppObjectBase
    {
        public BuildData(Island island, params BuildingType[] wanted) : base(0xd8)
        {
            Field<nint>(0xa0) = island?.Pointer ?? 0;
            this.wanted = wanted;
        }

        public Island Island => Get<Island>(Field<nint>(0xa0));
        public readonly BuildingType[] wanted;

        // What clearing one tile costs, one int per resource.
        public Span<int> toolCost => Native.Ints(Pointer + 0xb8, 8);
    }

    public sealed class Island : Il2CppObjectBase
    {
        public Island(IslandGrid grid) : base(0xa0) => Field<nint>(0x98) = grid?.Pointer ?? 0;

        public IslandGrid grid => Get<IslandGrid>(Field<nint>(0x98));
        public IslandStatistics statistics;
    }

    public sealed unsafe class IslandGrid : Il2CppObjectBase
    {
        // Each layer is its items, width and height. A ground tile is an int; a building or nature
        // tile a flag byte with the building's id or the nature's kind at +4; a remains tile a flag.
        const int BuildingLayer = 0x108, RemainsLayer = 0x118, NatureLayer = 0x128, GroundLayer = 0x138;

        public IslandGrid(int side, uint seed) : base(0x158)
        {
            Field<int>(0xf0) = Field<int>(0xf4) = side;
            random = seed;
            foreach (var (layer, stride) in new[] { (BuildingLayer, 8), (RemainsLayer, 1), (NatureLayer, 8), (GroundLayer, 4) })
            {
                Field<nint>(layer) = (nint)NativeMemory.AllocZeroed((nuint)(side * side * stride));
                Field<int>(layer + 8) = Field<int>(layer + 12) = side;
            }
        }

        public int2 size => new(Field<int>(0xf0), Field<int>(0xf4));
        public ref uint random => ref Field<uint>(0xfc);

        public List<Building> Buildings
            => [.. Array.ConvertAll(Native.Items<nint>(Field<nint>(0x148)), Get<Building>)];

        public bool Inside(int2 at) => at.x >= 0 && at.y >= 0 && at.x < size.x && at.y < size.y;

        public GroundTile Ground(int2 at) => (GroundTile)(*(int*)Tile(GroundLayer, at, 4));
        public void SetGround(int2 at, GroundTile ground) => *(int*)Tile(GroundLayer, at, 4) = (int)ground;
        public bool HasBuilding(int2 at) => *Tile(BuildingLayer, at, 8) != 0;
        public void SetRemains(int2 at) => *Tile(RemainsLayer, at, 1) = 1;
        public void SetNature(int2 at, int kind) => Mark(NatureLayer, at, kind);

        // Tiles that only wonders may take.
        public void Reserve(params int2[] tiles) => Field<nint>(0x150) = Native.Array<int2>(tiles);

        public void Add(Building building)
        {
            foreach (int2 at in building.Tiles)
                Mark(BuildingLayer, at, building.id);

            var all = Native.Items<nint>(Field<nint>(0x148));
            Field<nint>(0x148) = Native.Array<nint>([.. all, building.Pointer]);
        }

        byte* Tile(int layer, int2 at, int stride) => (byte*)Field<nint>(layer) + (at.y * size.x + at.x) * stride;

        void Mark(int layer, int2 at, int value)
        {
            byte* tile = Tile(layer, at, 8);
            *tile = 1;
            *(int*)(tile + 4) = value;
        }
    }

    public sealed class Transform { public int2 position; }

    public sealed class Building : Il2CppObjectBase
    {
        static int _ids;
        readonly int _rotation;

        public Building(BuildingType type, int2 at, int rotation = 0) : base(0x20)
        {
            Field<int>(0x10) = ++_ids;
            Field<nint>(0x18) = type.Pointer;
            transform.position = at;
            _rotation = rotation;
        }

        public int id => Field<int>(0x10);
        public BuildingType type => Get<BuildingType>(Field<nint>(0x18));
        public readonly Transform transform = new();
        public int2[] Tiles => type.Turned(type.localPositions, transform.position, _rotation);
    }

    public sealed class BuildingType : Il2CppObjectBase
    {
        public BuildingType(string name, int2[] local, int2[] water = null) : base(0xa8)
        {
            Field<nint>(0x10) = Marshal.StringToHGlobalUni(name);
            Field<nint>(0x18) = Native.Array<int2>(local);
            Field<nint>(0x20) = water == null ? 0 : Native.Array<int2>(water);
        }

        public string name => Marshal.PtrToStringUni(Field<nint>(0x10));
        public int2[] localPositions => Native.Items<int2>(Field<nint>(0x18));
        public int2[] localPositionsInWater => Native.Items<int2>(Field<nint>(0x20));

        // Least Manhattan distance of the anchor from the middle.
        public ref int minDistance => ref Field<int>(0x28);
        // Width of the wall ring around the building, 0 for none.
        public ref int walls => ref Field<int>(0x2c);
        public ref Wants wants => ref Field<Wants>(0x30);
        public ref int wantedNature => ref Field<int>(0x34);
        public BuildingType wantedType { get => Get<BuildingType>(Field<nint>(0x38)); set => Field<nint>(0x38) = value.Pointer; }
        public Span<int> cost => Native.Ints(Pointer + 0x58, 8);
        // Wall tiles per wall segment.
        public ref int bulk => ref Field<int>(0x7c);
        public ref int health => ref Field<int>(0x80);
        public Span<int> wallCost => Native.Ints(Pointer + 0x84, 8);

        // Offsets turned by quarter turns and moved to the anchor.
        public int2[] Turned(int2[] offsets, int2 at, int rotation)
            => Array.ConvertAll(offsets, o => rotation switch
            {
                1 => new int2(at.x - o.y, at.y + o.x),
                2 => new int2(at.x - o.x, at.y - o.y),
                3 => new int2(at.x + o.y, at.y - o.x),
                _ => new int2(at.x + o.x, at.y + o.y),
            });
    }

    public static class SpiralGrid
    {
        // Tiles walked by every spiral so far.
        public static int Walked;

        // The square of side size around middle, from the middle outward: one step right, one down,
        // two left, two up, and so on; the last leg length runs three times to close the square.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<int2> Enumerate(int2 middle, int size)
        {
            var tiles = new List<int2> { middle };
            int x = middle.x, y = middle.y, direction = 0;
            for (int leg = 1; leg < size; leg++)
                for (int turn = 0; turn < (leg == size - 1 ? 3 : 2); turn++, direction = (direction + 1) & 3)
                    for (int step = 0; step < leg; step++)
                    {
                        x += direction switch { 0 => 1, 2 => -1, _ => 0 };
                        y += direction switch { 1 => 1, 3 => -1, _ => 0 };
                        tiles.Add(new int2(x, y));
                    }

            Walked += tiles.Count;
            return tiles;
        }
    }

    public sealed unsafe class AIPlay() : Il2CppObjectBase(0x10)
    {
        // The interop's handle on the native site search: a method-info block whose first field is
        // the code.
        static readonly nint NativeMethodInfoPtr_FindSite = MethodInfo();

        BuildData _data;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildAndClean(BuildData data)
        {
            _data = data;
            foreach (var type in data.wanted)
                PlaceBuildingSomewhere(type);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool PlaceBuildingSomewhere(BuildingType buildingType)
        {
            byte* site = stackalloc byte[80];
            CallNative(site, Pointer, _data.Pointer, buildingType.Pointer);
            if (site[0] == 0)
                return false;

            _data.Island.grid.Add(new Building(buildingType, *(int2*)(site + 0x10), *(int*)(site + 0x18)));
            return true;
        }

        // The call through the method's code pointer, as the interop makes it.
        static void CallNative(byte* site, nint self, nint data, nint type)
            => ((delegate* unmanaged<nint, nint, nint, nint, nint, nint, nint>)*(nint*)NativeMethodInfoPtr_FindSite)(
                (nint)site, self, data, type, 0, NativeMethodInfoPtr_FindSite);

        static nint MethodInfo()
        {
            var block = (nint*)NativeMemory.AllocZeroed(0x20);
            *block = (nint)(delegate* unmanaged<nint, nint, nint, nint, nint, nint, nint>)&FindSite;
            return (nint)block;
        }

        // The game's search, native code: the first tile of the spiral where the footprint, unturned,
        // lies on free land and its water tiles on water. The 80-byte result: found flag, type, x, y,
        // rotation, health at 0x28 and the eight costs from 0x30.
        [UnmanagedCallersOnly]
        static nint FindSite(nint ret, nint self, nint data, nint type, nint wonder, nint method)
        {
            var site = (byte*)ret;
            new Span<byte>(site, 80).Clear();
            var grid = Get<BuildData>(data)?.Island?.grid;
            var kind = Get<BuildingType>(type);
            if (grid == null || kind == null)
                return ret;

            int middle = (grid.size.x - 1) / 2;
            foreach (int2 at in SpiralGrid.Enumerate(new int2(middle, middle), grid.size.x))
            {
                var water = kind.Turned(kind.localPositionsInWater, at, 0);
                if (!Array.TrueForAll(kind.Turned(kind.localPositions, at, 0), tile => grid.Inside(tile)
                        && !grid.HasBuilding(tile)
                        && (Array.IndexOf(water, tile) >= 0
                            ? grid.Ground(tile) == GroundTile.Water
                            : grid.Ground(tile) is GroundTile.Grass or GroundTile.Sand)))
                    continue;

                site[0] = 1;
                *(nint*)(site + 8) = type;
                *(int2*)(site + 0x10) = at;
                *(int*)(site + 0x28) = kind.health;
                kind.cost.CopyTo(new Span<int>(site + 0x30, 8));
                break;
            }

            return ret;
        }
    }

    public sealed class UnitVisual() : Il2CppObjectBase(0x40)
    {
        public static int Updates;
        public static int Particles;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => Updates++;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnParticles() => Particles++;
    }

    // The game's match: its end and its reset.
    public static class GameManager
    {
        public static bool Playing { get; private set; } = true;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void EndMatch() => Playing = false;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ResetMatch() => Playing = true;
    }
}
