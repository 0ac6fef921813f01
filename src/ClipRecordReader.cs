/*
 * Decodes a stored Clip from JSON bytes, but parses a top-level Png number array by hand. The scan
 * skips over strings, tracks nesting depth and reads each array element as one byte. It then
 * splices four fixed bytes in place of the array, decodes the shortened JSON with Codec.Decode and
 * assigns the collected bytes to Png. Any irregularity during the scan falls back to decoding the
 * unmodified input with Codec.
 */
using System;
using System.IO;
using System.Runtime.Serialization.Json;

namespace BelvoFen
{
    internal static class ClipRecordReader
    {
        internal static Clip Decode(byte[] json)
        {
            // Token-aware removal of the top-level Png array keeps the other fields of the original JSON.
            int depth = 0, start = -1, end = -1;
            byte[] pngBytes = null;
            // Depth counts brackets only outside strings, because the inner loop consumes each
            // string whole, so depth 1 means a key of the outermost object.
            for (int index = 0; index < json.Length; index++)
            {
                if (json[index] == 34)
                {
                    int quote = index; bool escaped = false;
                    for (index++; index < json.Length; index++)
                    {
                        // An escape byte skips the byte after it and marks the string as escaped,
                        // so a key spelled with escapes is never taken as Png.
                        if (json[index] == 92) { escaped = true; index++; }
                        else if (json[index] == 34) break;
                    }
                    if (index >= json.Length) return Codec.Decode<Clip>(json);
                    // index - quote == 4 means exactly three bytes between the quotes, for example
                    // an opening quote at 10 and a closing quote at 14.
                    if (depth == 1 && !escaped && index - quote == 4 &&
                        json[quote + 1] == (byte)'P' && json[quote + 2] == (byte)'n' && json[quote + 3] == (byte)'g')
                    {
                        int colon = index + 1;
                        while (colon < json.Length && White(json[colon])) colon++;
                        if (colon < json.Length && json[colon++] == 58)
                        {
                            while (colon < json.Length && White(json[colon])) colon++;
                            if (colon < json.Length && json[colon] == 91)
                            {
                                if (start >= 0) return Codec.Decode<Clip>(json);
                                start = colon++;
                                using (var png = new MemoryStream())
                                {
                                    while (true)
                                    {
                                        while (colon < json.Length && White(json[colon])) colon++;
                                        int first = colon; int value = 0;
                                        while (colon < json.Length && json[colon] >= 48 && json[colon] <= 57)
                                            if ((value = value * 10 + json[colon++] - 48) > 255) return Codec.Decode<Clip>(json);
                                        // Rejects an element with no digits, which covers an empty
                                        // array, and any multi-digit element with a leading zero
                                        // such as 07.
                                        if (colon == first || (colon - first > 1 && json[first] == 48)) return Codec.Decode<Clip>(json);
                                        png.WriteByte((byte)value);
                                        if (png.Length > 8 << 20) return Codec.Decode<Clip>(json);
                                        while (colon < json.Length && White(json[colon])) colon++;
                                        if (colon >= json.Length) return Codec.Decode<Clip>(json);
                                        if (json[colon] == 93) { end = colon; break; }
                                        if (json[colon++] != 44) return Codec.Decode<Clip>(json);
                                    }
                                    pngBytes = png.ToArray();
                                }
                                // Resuming at end lets the loop step past the closing bracket
                                // without counting the array in depth.
                                index = end;
                            }
                        }
                    }
                }
                else if (json[index] == 123 || json[index] == 91) depth++;
                else if (json[index] == 125 || json[index] == 93) depth--;
            }
            if (pngBytes == null) return Codec.Decode<Clip>(json);
            // The span end - start + 1 is replaced by four bytes; for example, an array from 10 to
            // 14 removes five bytes, so the result is one byte shorter.
            var withoutPng = new byte[json.Length - (end - start + 1) + 4];
            Buffer.BlockCopy(json, 0, withoutPng, 0, start);
            withoutPng[start] = 110; withoutPng[start + 1] = 117;
            withoutPng[start + 2] = 108; withoutPng[start + 3] = 108;
            Buffer.BlockCopy(json, end + 1, withoutPng, start + 4, json.Length - end - 1);
            var clip = Codec.Decode<Clip>(withoutPng);
            clip.Png = pngBytes;
            return clip;
        }

        private static bool White(byte value) { return value == 32 || value == 9 || value == 10 || value == 13; }
    }
}
