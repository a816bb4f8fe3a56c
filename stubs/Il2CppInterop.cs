// Stand-in for Il2CppInterop's array of an IL2CPP value type: here a managed array.
namespace Il2CppInterop.Runtime.InteropTypes.Arrays;

public sealed class Il2CppStructArray<T> where T : unmanaged
{
    internal readonly T[] Items;

    public Il2CppStructArray(T[] items) => Items = items;

    public int Length => Items.Length;
    public T this[int index] => Items[index];
}
