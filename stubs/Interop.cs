// Stand-in for Il2CppInterop: the base of every game object, whose fields lie in native memory
// at Pointer, as the game's own code reads and writes them.
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public unsafe class Il2CppObjectBase
    {
        static readonly Dictionary<nint, Il2CppObjectBase> Objects = new();

        public nint Pointer { get; }

        // A new native object with size bytes of fields, all zero.
        protected Il2CppObjectBase(int size)
        {
            Pointer = (nint)NativeMemory.AllocZeroed((nuint)size);
            Objects[Pointer] = this;
        }

        // The managed object for a native address; null for 0.
        public static T Get<T>(nint pointer) where T : Il2CppObjectBase
            => pointer == 0 ? null : (T)Objects[pointer];

        protected ref T Field<T>(int offset) where T : unmanaged => ref *(T*)(Pointer + offset);
    }
}
