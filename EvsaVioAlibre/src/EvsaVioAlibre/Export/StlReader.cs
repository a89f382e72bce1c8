/*
 * Turns STL bytes into a Mesh. Binary is chosen when the header's triangle count exactly accounts
 * for the byte length; otherwise the data is read as ASCII. Neither path merges shared vertices:
 * every triangle gets three fresh vertices with sequential indices.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace EvsaVioAlibre.Export
{
    /// <summary>
    /// Reads STL (binary or ASCII) into an indexed <see cref="Mesh"/>.
    /// "solid ..." in the first bytes is not a reliable ASCII test (binary
    /// headers may start with it), so format is decided by exact file size.
    /// </summary>
    public static class StlReader
    {
        public static Mesh Read(byte[] data)
        {
            // Null or very short input yields an empty mesh rather than an error.
            if (data == null || data.Length < 15) return new Mesh(new float[0], new int[0]);
            return IsBinary(data) ? ReadBinary(data) : ReadAscii(data);
        }

        private static bool IsBinary(byte[] data)
        {
            if (data.Length < 84) return false;
            uint count = BitConverter.ToUInt32(data, 80);
            // A binary file is an 80-byte header, a 4-byte count, then 50 bytes per triangle, so 2
            // triangles means exactly 184 bytes. Widening to ulong keeps the product from
            // overflowing.
            return (ulong)data.Length == 84UL + 50UL * count;
        }

        private static Mesh ReadBinary(byte[] data)
        {
            int count = (int)BitConverter.ToUInt32(data, 80);
            var verts = new float[count * 9];
            var idx = new int[count * 3];
            int pos = 84;
            for (int f = 0; f < count; f++)
            {
                // Each 50-byte record holds a 12-byte normal, three 12-byte vertices and a 2-byte
                // attribute. The stored normal is skipped.
                pos += 12; // skip normal
                for (int v = 0; v < 3; v++)
                {
                    verts[f * 9 + v * 3 + 0] = BitConverter.ToSingle(data, pos);
                    verts[f * 9 + v * 3 + 1] = BitConverter.ToSingle(data, pos + 4);
                    verts[f * 9 + v * 3 + 2] = BitConverter.ToSingle(data, pos + 8);
                    pos += 12;
                    idx[f * 3 + v] = f * 3 + v;
                }
                pos += 2; // attribute byte count
            }
            return new Mesh(verts, idx);
        }

        private static Mesh ReadAscii(byte[] data)
        {
            string text = Encoding.ASCII.GetString(data);
            var verts = new List<float>();
            var idx = new List<int>();
            // Only trimmed lines starting with "vertex" are used; facet and loop lines are
            // ignored. Numbers are parsed with the invariant culture, so a comma-decimal locale
            // does not change results.
            var inv = CultureInfo.InvariantCulture;
            using (var reader = new System.IO.StringReader(text))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    line = line.Trim();
                    if (!line.StartsWith("vertex", StringComparison.OrdinalIgnoreCase)) continue;
                    var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                    if (parts.Length < 4) continue;
                    if (float.TryParse(parts[1], NumberStyles.Float, inv, out float x) &&
                        float.TryParse(parts[2], NumberStyles.Float, inv, out float y) &&
                        float.TryParse(parts[3], NumberStyles.Float, inv, out float z))
                    {
                        // The index is the vertex's ordinal, taken before the push, so it equals
                        // the count so far.
                        idx.Add(verts.Count / 3);
                        verts.Add(x); verts.Add(y); verts.Add(z);
                    }
                }
            }
            // A trailing partial triangle is dropped. For example, 7 vertices give 6, which
            // removes the last index and its 3 coordinates.
            int tris = idx.Count / 3 * 3;
            if (tris != idx.Count) { idx.RemoveRange(tris, idx.Count - tris); verts.RemoveRange(tris * 3, verts.Count - tris * 3); }
            return new Mesh(verts.ToArray(), idx.ToArray());
        }
    }
}
