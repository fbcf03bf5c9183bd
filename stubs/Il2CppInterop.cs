// Stand-in for Il2CppInterop's managed wrapper of an Il2Cpp array of blittable values: it holds a copy
// of the array it was made from.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : unmanaged
    {
        internal readonly T[] Items;
        public Il2CppStructArray(T[] items) { Items = (T[])items.Clone(); }
        public int Length => Items.Length;
    }
}
