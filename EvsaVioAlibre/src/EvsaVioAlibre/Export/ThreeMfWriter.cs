/*
 * Builds a 3MF package in memory and returns its bytes. The package is a zip holding a
 * content-types part, a relationships part that points at the model, and one model part that lists
 * the mesh's vertices and triangles as XML. Write creates the archive, Model renders the mesh into
 * one string, and AddEntry stores each string as an entry. Coordinates are written as they are in
 * the mesh, and the model declares them as millimetres.
 */
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace EvsaVioAlibre.Export
{
    /// <summary>
    /// Writes a <see cref="Mesh"/> (millimetres) as a 3MF package: the zip of the 3MF core
    /// specification with its content types, the model relationship and one mesh object.
    /// </summary>
    public static class ThreeMfWriter
    {
        /// <summary>
        /// Maps the two extensions of the parts written below, .rels and .model, to their content
        /// types; a reader finds the model part through the .model mapping.
        /// </summary>
        private const string ContentTypes =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">" +
            "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>" +
            "<Default Extension=\"model\" ContentType=\"application/vnd.ms-package.3dmanufacturing-3dmodel+xml\"/>" +
            "</Types>";

        /// <summary>
        /// The package relationship that marks /3D/3dmodel.model as the 3D model; its target must
        /// match the entry name that Write passes to AddEntry.
        /// </summary>
        private const string Rels =
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" +
            "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">" +
            "<Relationship Target=\"/3D/3dmodel.model\" Id=\"rel0\" Type=\"http://schemas.microsoft.com/3dmanufacturing/2013/01/3dmodel\"/>" +
            "</Relationships>";

        public static byte[] Write(Mesh mesh)
        {
            using (var ms = new MemoryStream())
            {
                // leaveOpen is true, so disposing the archive, which finishes the zip's central
                // directory, does not close ms. ToArray below therefore runs on a complete zip;
                // reading ms inside this block would give an unfinished one.
                using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
                {
                    AddEntry(zip, "[Content_Types].xml", ContentTypes);
                    AddEntry(zip, "_rels/.rels", Rels);
                    AddEntry(zip, "3D/3dmodel.model", Model(mesh));
                }
                return ms.ToArray();
            }
        }

        private static string Model(Mesh mesh)
        {
            // Invariant culture so the decimal point is '.' on every system locale.
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n");
            sb.Append("<model unit=\"millimeter\" xml:lang=\"en-US\" xmlns=\"http://schemas.microsoft.com/3dmanufacturing/core/2015/02\">");
            sb.Append("<resources><object id=\"1\" type=\"model\"><mesh><vertices>");
            // Vertex order sets the zero-based indices that the triangles refer to. The "R"
            // round-trip format writes each coordinate so that parsing it back gives the same
            // value.
            for (int v = 0; v < mesh.VertexCount; v++)
                sb.Append("<vertex x=\"").Append(mesh.V(v, 0).ToString("R", inv))
                  .Append("\" y=\"").Append(mesh.V(v, 1).ToString("R", inv))
                  .Append("\" z=\"").Append(mesh.V(v, 2).ToString("R", inv)).Append("\"/>");
            sb.Append("</vertices><triangles>");
            // Indices holds three entries per triangle, so triangle t uses Indices[3t], [3t+1] and
            // [3t+2]; for t = 1 these are Indices[3], [4] and [5].
            for (int t = 0; t < mesh.TriangleCount; t++)
                sb.Append("<triangle v1=\"").Append(mesh.Indices[t * 3].ToString(inv))
                  .Append("\" v2=\"").Append(mesh.Indices[t * 3 + 1].ToString(inv))
                  .Append("\" v3=\"").Append(mesh.Indices[t * 3 + 2].ToString(inv)).Append("\"/>");
            // The single build item places object 1, which is the only object declared in
            // resources above.
            sb.Append("</triangles></mesh></object></resources><build><item objectid=\"1\"/></build></model>");
            return sb.ToString();
        }

        private static void AddEntry(ZipArchive zip, string name, string text)
        {
            // UTF8Encoding(false) writes no byte-order mark ahead of the XML declaration.
            // Disposing the writer closes the entry stream before the next CreateEntry call, which
            // a Create-mode archive needs because only one entry can be open for writing at a
            // time.
            using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false)))
                w.Write(text);
        }
    }
}
