using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using DiceKingdoms.Game;

namespace MelsaNex.Optimization
{
    // The other half of AiSearch: the jump into Search, and the game state that a search reads.
    internal static partial class AiSearch
    {
        /// <summary>
        /// Offsets beyond those at the top of AiSearch.cs, on the same terms.
        /// </summary>
        const int GridList = 0x148;
        const int GridReserved = 0x150;

        const int BuildingNumber = 0x10;
        const int BuildingKind = 0x18;

        const int TypeNameText = 0x10;
        const int TypeMinDist = 0x28;
        const int TypeWalls = 0x2c;
        const int TypeProx = 0x30;
        const int TypeProxNature = 0x34;
        const int TypeProxType = 0x38;
        const int TypeWallCost = 0x84;

        // Proximity rule 1: a building of one type. 2: a kind of nature.
        const int ProxBuilding = 1;

        static unsafe void Patch()
        {
            // The interop keeps the native method's info block in a static field; its first field
            // is the code.
            var info = (nint)typeof(AIPlay)
                .GetField("NativeMethodInfoPtr_FindSite", BindingFlags.NonPublic | BindingFlags.Static)!
                .GetValue(null)!;
            _function = *(nint*)info;
            Marshal.Copy(_function, Original, 0, Original.Length);
            Write(JumpToSearch);
            _patched = true;
        }

        // mov rax, Search; jmp rax: x64 code, as the game is.
        static readonly byte[] JumpToSearch = Jump();

        static unsafe byte[] Jump()
        {
            var code = new byte[12];
            code[0] = 0x48;
            code[1] = 0xb8;
            BitConverter.TryWriteBytes(code.AsSpan(2),
                (long)(delegate* unmanaged<nint, nint, nint, nint, nint, nint, nint>)&Search);
            code[10] = 0xff;
            code[11] = 0xe0;
            return code;
        }

        // The game's own search, with its entry put back for the call.
        static unsafe nint CallOriginal(nint ret, nint self, nint data, nint type, nint wonder, nint method)
        {
            Write(Original);
            try
            {
                return ((delegate* unmanaged<nint, nint, nint, nint, nint, nint, nint>)_function)(
                    ret, self, data, type, wonder, method);
            }
            finally
            {
                Write(JumpToSearch);
            }
        }

        internal sealed unsafe partial class Context
        {
            public bool Init(nint self, nint data, nint type, nint wonder)
            {
                byte* island = data == 0 ? null : *(byte**)((byte*)data + BuildDataIsland);
                if (island == null) return No("no island");
                Grid = *(byte**)(island + IslandGrid);
                if (Grid == null) return No("no grid");
                if (type == 0) return No("no building type");

                _sizeX = *(int*)(Grid + GridSize);
                _sizeY = *(int*)(Grid + GridSize + 4);
                if (!Read(GridGround, 4, out _ground) || !Read(GridBuildings, 8, out _buildings)
                    || !Read(GridRemains, 1, out _remains) || !Read(GridNature, 8, out _nature))
                    return No("a layer has no buffer or not the grid's size");

                var t = (byte*)type;
                _type = type;
                TypeName = Marshal.PtrToStringUni(*(nint*)(t + TypeNameText)) ?? "?";
                _local = Positions(*(nint*)(t + TypeLocal));
                _water = Positions(*(nint*)(t + TypeLocalWater));
                if (_local.Length == 0) return No("empty footprint");

                for (int i = 0; i < _water.Length; i += 2)
                    _anchorInWater |= _water[i] == 0 && _water[i + 1] == 0;

                Copy(t + TypeCost, _typeCost);
                Copy(t + TypeWallCost, _wallCost);
                Copy((byte*)data + DataToolCost, _tool);
                _bulk = *(int*)(t + TypeBulk);
                _health = *(int*)(t + TypeHealth);
                _minDist = *(int*)(t + TypeMinDist);
                _walls = *(int*)(t + TypeWalls);
                if (_walls > 0 && _bulk < 1) return No("walls with a bulk below 1");

                _proxKind = *(int*)(t + TypeProx);
                _hasProx = _proxKind != 0;
                _proxNature = *(int*)(t + TypeProxNature);
                _proxType = *(nint*)(t + TypeProxType);
                _isWonder = wonder != 0;

                // Each building's id to its type, from the grid's array of buildings.
                _buildingTypes = new Dictionary<int, nint>();
                byte* list = *(byte**)(Grid + GridList);
                for (int i = 0; list != null && i < *(int*)(list + ArrayLength); i++)
                {
                    byte* building = ((byte**)(list + ArrayItems))[i];
                    _buildingTypes[*(int*)(building + BuildingNumber)] = *(nint*)(building + BuildingKind);
                }

                int[] reserved = Positions(*(nint*)(Grid + GridReserved));
                _reserved = reserved.Length == 0 ? null : new HashSet<long>();
                for (int i = 0; i < reserved.Length; i += 2)
                    _reserved.Add(Key(reserved[i], reserved[i + 1]));

                // The search walks the square that AiPlacement allows the game's spiral.
                Side = AiPlacement.CurrentLimit > 0 ? AiPlacement.CurrentLimit : Math.Max(_sizeX, _sizeY);
                return true;
            }

            // A layer: its items, then its width and height, which must be the grid's.
            bool Read(int offset, int stride, out Layer layer)
            {
                layer = new Layer
                {
                    Items = *(byte**)(Grid + offset),
                    Width = *(int*)(Grid + offset + 8),
                    Height = *(int*)(Grid + offset + 12),
                    Stride = stride,
                };
                return layer.Items != null && layer.Width == _sizeX && layer.Height == _sizeY;
            }

            static void Copy(byte* from, int[] to)
            {
                for (int i = 0; i < to.Length; i++) to[i] = ((int*)from)[i];
            }

            // Distinct tiles next to the footprint, the footprint left out, that hold what the
            // type wants: a building of the wanted type, or the wanted nature.
            int Proximity()
            {
                _proxSet.Clear();
                int count = 0;
                foreach (long key in _foot)
                {
                    int x = (int)(key >> 32), y = (int)key;
                    for (int j = -1; j <= 1; j++)
                        for (int k = -1; k <= 1; k++)
                        {
                            int nx = x + k, ny = y + j;
                            long around = Key(nx, ny);
                            if (_footSet.Contains(around) || !_proxSet.Add(around)) continue;

                            if (_proxKind == ProxBuilding
                                    ? _buildingTypes.TryGetValue(BuildingId(nx, ny), out nint kind) && kind == _proxType
                                    : Nature(nx, ny) == _proxNature)
                                count++;
                        }
                }

                return count;
            }
        }
    }
}
