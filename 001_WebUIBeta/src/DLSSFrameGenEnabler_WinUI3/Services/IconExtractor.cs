/*
 * Turns an exe's embedded icon into a PNG data URL for display. GetDataUrl reads the whole file
 * and passes it to ExtractPng. ExtractPng maps resource addresses to file offsets through the
 * section table, walks the resource tree to the requested icon group and picks that group's
 * largest image. A PNG image is returned as it is, and a BMP-style image is converted to PNG
 * through System.Drawing. Any malformed input that throws ends as "".
 */
using System.Drawing;
using System.Drawing.Imaging;

namespace DLSSFrameGenEnabler_WinUI3.Services
{
    /// <summary>
    /// Reads an exe's own icon from its PE resources (RT_GROUP_ICON / RT_ICON) and returns it as a
    /// PNG data URL, "" when the file has no icon.
    /// </summary>
    public static class IconExtractor
    {
        private const int RT_ICON = 3;
        private const int RT_GROUP_ICON = 14;

        /// <summary>
        /// index selects an icon group in resource-directory order. An out-of-range index or any
        /// exception gives "".
        /// </summary>
        public static string GetDataUrl(string exe, int index)
        {
            try
            {
                byte[] png = ExtractPng(File.ReadAllBytes(exe), index);
                return png.Length == 0 ? "" : "data:image/png;base64," + Convert.ToBase64String(png);
            }
            catch { return ""; }
        }

        private static byte[] ExtractPng(byte[] pe, int index)
        {
            if (pe.Length < 0x40 || pe[0] != 'M' || pe[1] != 'Z') return [];
            int peOff = BitConverter.ToInt32(pe, 0x3C);
            if (BitConverter.ToUInt32(pe, peOff) != 0x4550) return [];
            int sectionCount = BitConverter.ToUInt16(pe, peOff + 6);
            int optSize = BitConverter.ToUInt16(pe, peOff + 20);
            int opt = peOff + 24;
            // Data directories start 112 bytes into a 64-bit optional header (magic 0x20B) and 96
            // bytes into a 32-bit one. Entry 2, at eight bytes per entry, is the resource table.
            int dirs = BitConverter.ToUInt16(pe, opt) == 0x20B ? opt + 112 : opt + 96;
            uint resRva = BitConverter.ToUInt32(pe, dirs + 2 * 8);
            if (resRva == 0) return [];
            int sections = opt + optSize;
            int ToOffset(uint rva)
            {
                for (int i = 0; i < sectionCount; i++)
                {
                    int s = sections + i * 40;
                    // Each 40-byte section header holds the virtual size at +8, the address at
                    // +12, the raw size at +16 and the file offset at +20. The larger of the two
                    // sizes sets the range an RVA may fall in.
                    uint va = BitConverter.ToUInt32(pe, s + 12), size = Math.Max(BitConverter.ToUInt32(pe, s + 8), BitConverter.ToUInt32(pe, s + 16));
                    // Example: RVA 0x5010, in a section at 0x5000 that is stored at file offset
                    // 0x400, maps to 0x410.
                    if (rva >= va && rva < va + size) return (int)(rva - va + BitConverter.ToUInt32(pe, s + 20));
                }
                return -1;
            }
            int root = ToOffset(resRva);
            if (root < 0) return [];

            // Each level is a directory of (id, offset) entries; the high bit marks a subdirectory.
            List<(uint Id, uint Offset)> Entries(int dir)
            {
                var list = new List<(uint, uint)>();
                // The named-entry and ID-entry counts at +12 and +14 are summed, and the entries
                // start at +16.
                int count = BitConverter.ToUInt16(pe, dir + 12) + BitConverter.ToUInt16(pe, dir + 14);
                for (int i = 0; i < count; i++)
                    list.Add((BitConverter.ToUInt32(pe, dir + 16 + i * 8), BitConverter.ToUInt32(pe, dir + 20 + i * 8)));
                return list;
            }
            byte[]? Data(uint offset)
            {
                // Walks down to the first language leaf, then reads the data entry.
                while ((offset & 0x80000000) != 0) offset = Entries(root + (int)(offset & 0x7FFFFFFF)).FirstOrDefault().Offset;
                int entry = root + (int)offset;
                int at = ToOffset(BitConverter.ToUInt32(pe, entry));
                int size = BitConverter.ToInt32(pe, entry + 4);
                // A data entry whose RVA maps to no section gives null.
                return at < 0 ? null : pe.Skip(at).Take(size).ToArray();
            }
            List<(uint Id, uint Offset)> OfType(int type)
            {
                var t = Entries(root).FirstOrDefault(e => e.Id == type);
                // A default tuple (Offset 0) means the resource type is absent.
                return t.Offset == 0 ? [] : Entries(root + (int)(t.Offset & 0x7FFFFFFF));
            }

            var groups = OfType(RT_GROUP_ICON);
            if (index < 0 || index >= groups.Count) return [];
            byte[]? group = Data(groups[index].Offset);
            if (group == null || group.Length < 6) return [];
            // Largest image first (a width of 0 means 256), then the deepest colour.
            int best = -1, bestScore = -1;
            // The group starts with a 6-byte header holding the image count at +4. Then come
            // 14-byte entries with the width at +0, the bit count at +6 and the resource ID at
            // +12.
            for (int i = 0; i < BitConverter.ToUInt16(group, 4); i++)
            {
                int e = 6 + i * 14;
                int w = group[e] == 0 ? 256 : group[e];
                // Example: 256 px at 32 bits scores 25632 and 48 px at 32 bits scores 4832, so
                // size dominates and bit count breaks ties.
                int score = w * 100 + BitConverter.ToUInt16(group, e + 6);
                if (score > bestScore) { bestScore = score; best = e; }
            }
            if (best < 0) return [];
            uint iconId = BitConverter.ToUInt16(group, best + 12);
            var icon = OfType(RT_ICON).FirstOrDefault(e => e.Id == iconId);
            byte[]? image = icon.Offset == 0 ? null : Data(icon.Offset);
            if (image == null || image.Length == 0) return [];
            // An image that is already PNG is returned without conversion.
            if (image.Length > 8 && image[0] == 0x89 && image[1] == 'P' && image[2] == 'N' && image[3] == 'G') return image;

            // A BMP-format icon image becomes a one-image .ico, which System.Drawing turns into a PNG.
            using var ico = new MemoryStream();
            var bw = new BinaryWriter(ico);
            // Writes the ICO header: reserved 0, type 1, one image. The 12 bytes copied from the
            // group entry match the start of an .ico directory entry, and 22 (6 + 16) is the
            // offset where the image data begins.
            bw.Write((ushort)0); bw.Write((ushort)1); bw.Write((ushort)1);
            bw.Write(group, best, 12);
            bw.Write(22);
            bw.Write(image);
            ico.Position = 0;
            using var ic = new Icon(ico);
            using var bmp = ic.ToBitmap();
            using var outPng = new MemoryStream();
            bmp.Save(outPng, ImageFormat.Png);
            return outPng.ToArray();
        }
    }
}
