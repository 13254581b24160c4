/*
 * Extracts a preview image from a CAD drawing for use as a thumbnail, choosing a reader by file
 * extension. DWG files are read as binary: an address in the header leads to a preview block,
 * whose entry table points at an embedded PNG or DIB, and the PNG is preferred. DXF files are read
 * as ASCII text, and the hex data of the THUMBNAILIMAGE section is collected and decoded as a DIB.
 * Both paths end in FromBytes, which returns a Bitmap detached from any stream. Every failure
 * comes back as null rather than as an exception.
 */
using System;
using System.Drawing;
using System.IO;
using System.Text;

namespace ZwRecentFiles
{
    /// <summary>
    /// Wyciąga miniaturę obrazka z plików CAD.
    /// DWG: miniaturowy obrazek (BMP/DIB albo PNG) z sekcji podglądu.
    /// DXF: dane szesnastkowe w sekcji THUMBNAILIMAGE.
    /// </summary>
    internal static class CadThumbnail
    {
        /// <summary>
        /// Returns null for any extension other than .dwg or .dxf, for a file without a usable
        /// preview, and for any exception thrown while reading or decoding. Extensions are compared
        /// after lower-casing, so "A.DWG" qualifies.
        /// </summary>
        public static Image Load(string path)
        {
            try
            {
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (ext == ".dwg") return FromDwg(path);
                if (ext == ".dxf") return FromDxf(path);
            }
            catch { }
            return null;
        }

        // ---------------- DWG ----------------

        private static Image FromDwg(string path)
        {
            // FileShare.ReadWrite lets the read succeed even while another handle has the file
            // open for writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var br = new BinaryReader(fs))
            {
                // Files shorter than 32 bytes are rejected before any seek.
                if (fs.Length < 32) return null;
                fs.Seek(13, SeekOrigin.Begin);
                // A 32-bit little-endian value at byte offset 13 is taken as the start of the
                // preview block.
                int previewAddr = br.ReadInt32();
                // The address must be positive and leave more than 21 bytes before end of file. In
                // a 1000-byte file, 978 passes (978 + 21 = 999) and 979 is rejected.
                if (previewAddr <= 0 || previewAddr + 21 >= fs.Length) return null;

                fs.Seek(previewAddr, SeekOrigin.Begin);
                byte[] sentinel = br.ReadBytes(16);
                // Only the first four of the sixteen bytes read are compared, and the rest are
                // skipped over.
                if (sentinel[0] != 0x1F || sentinel[1] != 0x25 || sentinel[2] != 0x6D || sentinel[3] != 0x07)
                    return null;

                br.ReadInt32();                 // rozmiar całości
                int imageCount = br.ReadByte(); // ile obrazków

                int bmpAddr = 0, bmpSize = 0, pngAddr = 0, pngSize = 0;
                // Each entry is 9 bytes: a one-byte code, a 32-bit start and a 32-bit size. Code
                // 0x02 fills the DIB slot and 0x06 the PNG slot, other codes are read and ignored,
                // and a repeated code keeps its last entry.
                for (int i = 0; i < imageCount; i++)
                {
                    byte code = br.ReadByte();
                    int start = br.ReadInt32();
                    int size = br.ReadInt32();
                    if (code == 0x02) { bmpAddr = start; bmpSize = size; }
                    else if (code == 0x06) { pngAddr = start; pngSize = size; }
                }

                // PNG ma pierwszeństwo przed samym DIB
                if (pngAddr > 0 && pngSize > 0 && pngAddr + pngSize <= fs.Length)
                {
                    // Each candidate must lie wholly inside the file. PNG bytes are already a
                    // complete image file, so they go straight to FromBytes.
                    fs.Seek(pngAddr, SeekOrigin.Begin);
                    return FromBytes(br.ReadBytes(pngSize));
                }
                if (bmpAddr > 0 && bmpSize > 0 && bmpAddr + bmpSize <= fs.Length)
                {
                    fs.Seek(bmpAddr, SeekOrigin.Begin);
                    // The DIB bytes have no file header, so FromDib prepends one before decoding.
                    return FromDib(br.ReadBytes(bmpSize));
                }
                return null;
            }
        }

        // ---------------- DXF ----------------

        private static Image FromDxf(string path)
        {
            // Sekcja THUMBNAILIMAGE leży pod koniec pliku,
            // więc przy dużych plikach czytaj tylko końcówkę
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                const long tail = 8L * 1024 * 1024;
                bool fromTail = fs.Length > tail;
                if (fromTail) fs.Seek(fs.Length - tail, SeekOrigin.Begin);

                using (var sr = new StreamReader(fs, Encoding.ASCII))
                {
                    if (fromTail) sr.ReadLine(); // pierwsza linia może być urwana w połowie

                    string line;
                    bool found = false;
                    // The section name must fill a whole trimmed line, so THUMBNAILIMAGE inside a
                    // longer line does not count.
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.Trim() == "THUMBNAILIMAGE") { found = true; break; }
                    }
                    if (!found) return null;

                    var hex = new StringBuilder();
                    string code, value;
                    // The rest is read as pairs of lines, a group code and then its value. The
                    // loop stops at a 0/ENDSEC pair, or at end of file, including when a code line
                    // has no value line after it.
                    while ((code = sr.ReadLine()) != null && (value = sr.ReadLine()) != null)
                    {
                        code = code.Trim();
                        value = value.Trim();
                        if (code == "0" && value == "ENDSEC") break;
                        if (code == "310") hex.Append(value); // 310 = dane obrazka
                    }
                    // A section with no 310 lines gives no image.
                    if (hex.Length == 0) return null;

                    // All 310 values are concatenated into one hex string before decoding; for
                    // example "28000000" becomes bytes 0x28 0 0 0.
                    return FromDib(HexToBytes(hex.ToString()));
                }
            }
        }

        // ---------------- dekodowanie ----------------

        private static Image FromDib(byte[] dib)
        {
            // Fewer than 40 bytes cannot hold the header fields read below, the last of which is
            // at offset 32.
            if (dib == null || dib.Length < 40) return null;

            // BMP = standardowy 14-bajtowy nagłówek pliku + surowy DIB
            int headerSize = BitConverter.ToInt32(dib, 0);
            // Offsets 14, 16 and 32 are the bit-count, compression and colours-used fields of the
            // standard BITMAPINFOHEADER.
            int bitCount = BitConverter.ToInt16(dib, 14);
            int compression = BitConverter.ToInt32(dib, 16);
            int clrUsed = BitConverter.ToInt32(dib, 32);

            // Each palette entry takes 4 bytes. An 8-bit image with clrUsed 0 gets a full table of
            // 256 * 4 = 1024 bytes, while a 24-bit image with clrUsed 0 gets 0.
            int paletteBytes = 0;
            if (clrUsed > 0) paletteBytes = clrUsed * 4;
            else if (bitCount <= 8) paletteBytes = (1 << bitCount) * 4;

            // kompresja BI_BITFIELDS ma 12 bajtów masek po nagłówku (tylko gdy nagłówek to 40)
            if (compression == 3 && headerSize == 40) paletteBytes += 12;

            // This is where the decoder looks for pixel data: 14 + 40 + 1024 = 1078 for that 8-bit
            // case, and 54 for 24-bit.
            int offBits = 14 + headerSize + paletteBytes;

            // The 14-byte file header holds 'BM', the total size at offset 2 and the pixel offset
            // at offset 10. The bytes in between stay zero from the array allocation.
            var bmp = new byte[14 + dib.Length];
            bmp[0] = (byte)'B';
            bmp[1] = (byte)'M';
            BitConverter.GetBytes(bmp.Length).CopyTo(bmp, 2);
            BitConverter.GetBytes(offBits).CopyTo(bmp, 10);
            Array.Copy(dib, 0, bmp, 14, dib.Length);

            return FromBytes(bmp);
        }

        // Image.FromStream wymaga żywego strumienia przez cały czas życia obrazu.
        // Bitmap(Image) kopiuje piksele i zrywa powiązanie ze strumieniem.
        private static Image FromBytes(byte[] data)
        {
            // Data that is not a valid image makes FromStream throw, and Load turns that exception
            // into null.
            using (var ms = new MemoryStream(data))
            using (var img = Image.FromStream(ms))
                return new Bitmap(img);
        }

        private static byte[] HexToBytes(string hex)
        {
            // Each pair of hex digits becomes one byte. With an odd length, the integer division
            // drops the last digit, and a non-hex pair throws, ending in null from Load.
            var result = new byte[hex.Length / 2];
            for (int i = 0; i < result.Length; i++)
                result[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
            return result;
        }
    }
}
