namespace ZalveRio.Diff;

/// <summary>Array.Fill, which net48 lacks.</summary>
internal static class ArrayExtensions
{
    /// <summary>
    /// Declared as a static extension on Array, so call sites read Array.Fill(array, value).
    /// </summary>
    extension(Array)
    {
        public static void Fill<T>(T[] array, T value)
        {
            for (int i = 0; i < array.Length; i++)
                array[i] = value;
        }
    }
}
