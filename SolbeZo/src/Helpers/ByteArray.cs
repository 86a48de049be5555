namespace SolbeZo.Helpers
{
    /// <summary>
    /// Helper class to combine byte arrays
    /// </summary>
    public static class ByteArray
    {
        /// <summary>
        /// Combine arrays and return new array
        /// </summary>
        public static Byte[]? Combine(params Byte[][] arrays)
        {
            // A null array list gives null; a null element inside it throws in Sum.
            if (arrays != null)
            {
                // Length is the total of all parts, e.g. 3 and 5 bytes give 8.
                var newArray = new Byte[arrays.Sum(a => a.Length)];
                var offset = 0;
                foreach (var array in arrays)
                {
                    Buffer.BlockCopy(array, 0, newArray, offset, array.Length);
                    offset += array.Length;
                }
                return newArray;
            }
            else
            {
                return null;
            }
        }
    }
}
