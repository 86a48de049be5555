using System;
using System.Linq;

namespace SolbeZo.Extensions;

/// <summary>
/// Provides extension methods for byte arrays to support hexadecimal conversion and array slicing operations.
/// </summary>
/// <remarks>This static class offers utility methods for common hex-related tasks, such as converting byte arrays
/// to lowercase hexadecimal strings and extracting subarrays. These methods are useful when working with binary data
/// that needs to be represented or manipulated in hexadecimal format, such as for cryptographic operations, network
/// protocols, or debugging binary content.</remarks>
public static class HexExtensions
{
    /// <summary>
    /// Extracts a subarray of the specified length from the given array, starting at the specified index.
    /// </summary>
    /// <typeparam name="T">The type of the elements in the array.</typeparam>
    /// <param name="data">The source array to extract the subarray from.</param>
    /// <param name="index">The zero-based index at which to begin copying elements.</param>
    /// <param name="length">The number of elements to copy to the new subarray. Must be non-negative and within the bounds of the source
    /// array.</param>
    /// <returns>A new array that contains the specified number of elements starting at the given index from the source data.</returns>
    public static T[] SubArray<T>(this T[] data, int index, int length)
    {
        // Array.Copy throws when index + length runs past the end of data. A length of 0 gives an
        // empty array.
        var result = new T[length];
        Array.Copy(data, index, result, 0, length);
        return result;
    }

    /// <summary>
    /// Converts the specified byte array to a lowercase hexadecimal string representation.
    /// </summary>
    /// <param name="bytes">The array of bytes to convert to a hexadecimal string. Cannot be null.</param>
    /// <returns>A lowercase hexadecimal string that represents the contents of the specified byte array.</returns>
    public static string ToHex(this byte[] bytes)
    {
        // Two characters are written per byte.
        var value = new char[bytes.Length * 2];
        byte b;
        for (int bx = 0, c = 0; bx < bytes.Length; ++bx, ++c)
        {
            b = ((byte)(bytes[bx] >> 4));
            // 0x37 + 0x20 = 0x57, so 10 becomes 'a' (0x61), while digits get 0x30 ('0'). For
            // example, 0xAB gives "ab".
            value[c] = (char)(b > 9 ? b + 0x37 + 0x20 : b + 0x30);

            b = ((byte)(bytes[bx] & 0x0F));
            // ++c moves to the low-nibble slot, and the loop's ++c then moves past it.
            value[++c] = (char)(b > 9 ? b + 0x37 + 0x20 : b + 0x30);
        }
        return new string(value);
    }

    /// <summary>
    /// Converts a hexadecimal string representation to its equivalent byte array.
    /// </summary>
    /// <remarks>The input string must have an even number of characters, as each pair of characters
    /// represents a single byte. The method supports both uppercase and lowercase hexadecimal digits.</remarks>
    /// <param name="str">The string containing the hexadecimal characters to convert to bytes. The string length must be even.</param>
    /// <returns>A byte array containing the decoded data from the hexadecimal string.</returns>
    public static byte[] HexToBytes(this string str)
    {
        // Empty or odd-length input returns an empty array rather than throwing.
        if (str.Length == 0 || str.Length % 2 != 0)
            return [];
        var bytes = new byte[str.Length / 2];
        char c;
        // sx advances twice per byte: once in the body and once in the loop header.
        for (int bx = 0, sx = 0; bx < bytes.Length; ++bx, ++sx)
        {
            c = str[sx];
            // Characters above '9' are read as letters, and characters above 'Z' as lowercase. For
            // example, "1F" gives (1 << 4) | 15 = 0x1F = 31.
            bytes[bx] = (byte)((c > '9' ? (c > 'Z' ? (c - 'a' + 10) : (c - 'A' + 10)) : (c - '0')) << 4);
            c = str[++sx];
            bytes[bx] |= (byte)(c > '9' ? (c > 'Z' ? (c - 'a' + 10) : (c - 'A' + 10)) : (c - '0'));
        }
        return bytes;
    }
}
