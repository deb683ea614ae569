/*
 * Reads capture metadata (date taken, GPS position, camera name, pixel size and a text comment)
 * from image files, and writes a small Exif block into JPEGs. ReadMetadata reads at most the first
 * 128 KiB and passes it to ReadMetadataFromBuffer, which takes PNG size from IHDR and walks JPEG
 * markers to hand an APP1 Exif TIFF to ParseTiffExif. For HEIF and WebP it then reopens the file,
 * finds the embedded TIFF through the box or chunk walkers and parses it again. When no date is
 * found, a date in the file name is used, then the file times, then the current time.
 * ComputeSampleHash fingerprints a file from its size plus its first and last 32 KiB, and
 * InjectExifIntoJpeg builds a little-endian TIFF with IFD0, Exif and optional GPS IFDs and splices
 * it in after SOI.
 */
using System;
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace SiteFiler.Core
{
    public static partial class ExifReader
    {
        /// <summary>
        /// Upper bound on the meta box payload that ReadTopLevelBox will load into memory; a larger
        /// box makes the HEIF path return null instead of allocating.
        /// </summary>
        private const int MaxMetaBoxBytes = 8 * 1024 * 1024;
        /// <summary>
        /// Upper bound on an Exif payload taken from a WebP EXIF chunk or a HEIF Exif item; larger
        /// payloads are refused.
        /// </summary>
        private const int MaxExifBytes = 4 * 1024 * 1024;

        public const string SiteFilerTextMarker = "SiteFiler text: ";

        /// <summary>
        /// Prefix length read by ReadMetadata; a JPEG APP1 segment or PNG IHDR chunk is only seen
        /// if it lies entirely inside this prefix.
        /// </summary>
        private const int MaxHeaderBytes = 128 * 1024;

        /// <summary>
        /// ISO-BMFF files open with a box whose 4-byte size comes first and whose type "ftyp" fills
        /// bytes 4–7; the brand is not checked, so any file whose first box is ftyp passes.
        /// </summary>
        private static bool LooksLikeHeif(ReadOnlySpan<byte> head)
            => head.Length >= 12 && head[4] == (byte)'f'
                && head[5] == (byte)'t' && head[6] == (byte)'y' && head[7] == (byte)'p';

        /// <summary>
        /// RIFF at bytes 0–3 and WEBP at bytes 8–11; the RIFF size field at bytes 4–7 is not
        /// inspected.
        /// </summary>
        private static bool LooksLikeWebp(ReadOnlySpan<byte> head)
            => head.Length >= 12 && head[0] == (byte)'R' && head[1] == (byte)'I'
                && head[2] == (byte)'F' && head[3] == (byte)'F'
                && head[8] == (byte)'W' && head[9] == (byte)'E'
                && head[10] == (byte)'B' && head[11] == (byte)'P';

        /// <summary>
        /// Extract the embedded TIFF (APP1 body minus the "Exif\0\0" prefix) from a HEIF/HEIC
        /// or WebP file, or null when the container holds none. HEIF carries Exif as an item
        /// inside the meta box; WebP carries it as an EXIF chunk.
        /// </summary>
        public static byte[]? TryReadContainerExifTiff(string filePath)
        {
            // Malformed structures surface as exceptions (out-of-range span slices are
            // ArgumentExceptions, as is an unsupported iloc field size from ReadSized) and all of
            // them collapse to null here.
            try
            {
                using var fs = new FileStream(
                    filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                Span<byte> head = stackalloc byte[12];
                // Files shorter than 12 bytes cannot carry either signature and return null.
                if (!TryReadExact(fs, 0, head)) return null;
                var raw = LooksLikeHeif(head) ? ReadHeifExifItem(fs)
                    : LooksLikeWebp(head) ? ReadWebpExifChunk(fs) : null;
                // The raw payload may still hold a prefix before the TIFF header, so it is
                // searched for II/MM before being returned.
                return raw == null ? null : TrimToTiffHeader(raw);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException
                or ArgumentException or OverflowException) { return null; }
        }

        /// <summary>
        /// HEIF Exif items (and WebP chunks) sometimes carry private-maker data ahead of
        /// the TIFF header, so hunt for the byte-order marker near the start.
        /// </summary>
        private static byte[]? TrimToTiffHeader(byte[] raw)
        {
            // Only start offsets 0 through 16 are tried, and each needs 4 bytes. Example: a
            // payload beginning with the 6-byte "Exif\0\0" followed by "MM\0*" matches at i = 6
            // and returns the bytes from offset 6 on.
            for (int i = 0; i + 4 <= raw.Length && i <= 16; i++)
            {
                bool le = raw[i] == (byte)'I' && raw[i + 1] == (byte)'I'
                    && raw[i + 2] == 42 && raw[i + 3] == 0;
                bool be = raw[i] == (byte)'M' && raw[i + 1] == (byte)'M'
                    && raw[i + 2] == 0 && raw[i + 3] == 42;
                if (!le && !be) continue;
                // At offset 0 the input array itself is returned; any other offset returns a new
                // array from the range slice.
                return i == 0 ? raw : raw[i..];
            }
            // No byte-order mark within the first 17 positions means the payload is not treated as
            // TIFF.
            return null;
        }

        /// <summary>
        /// Walks the RIFF chunks that follow the 12-byte RIFF/WEBP header; each chunk has a fourcc
        /// and a little-endian size, and only the first EXIF chunk is returned.
        /// </summary>
        private static byte[]? ReadWebpExifChunk(FileStream fs)
        {
            long pos = 12;
            Span<byte> ch = stackalloc byte[8];
            while (pos + 8 <= fs.Length)
            {
                if (!TryReadExact(fs, pos, ch)) return null;
                // The size is read before the fourcc test because the walk needs it to skip chunks
                // that are not EXIF.
                uint size = BinaryPrimitives.ReadUInt32LittleEndian(ch[4..]);
                if (ch[0] == 'E' && ch[1] == 'X' && ch[2] == 'I' && ch[3] == 'F')
                {
                    // An empty or oversized EXIF chunk, or one running past the end of the file,
                    // ends the search with null instead of moving on to later chunks.
                    if (size == 0 || size > (uint)MaxExifBytes
                        || pos + 8 + size > fs.Length) return null;
                    var data = new byte[(int)size];
                    return TryReadExact(fs, pos + 8, data) ? data : null;
                }
                // Example: a 13-byte chunk at pos 12 moves pos to 12 + 8 + 13 + 1 = 34. pos is a
                // long, so a huge uint size cannot wrap it, and the loop test stops the walk.
                pos += 8 + size + (size & 1); // chunks are padded to an even size
            }
            return null;
        }

        /// <summary>
        /// Minimal ISO-BMFF walk: find the meta box, its Exif item (via iinf), and the
        /// item's extents (via iloc). Returns the Exif item's payload (9 + TIFF-header bytes
        /// in the usual encoding: a 4-byte offset to the TIFF header, usually 0).
        /// </summary>
        private static byte[]? ReadHeifExifItem(FileStream fs)
        {
            // Only top-level boxes are searched, so a meta box nested deeper (for example inside
            // moov) is not found.
            var meta = ReadTopLevelBox(fs, "meta");
            if (meta == null || meta.Length < 4) return null;
            // meta is a full box: 4 bytes version/flags, then child boxes.
            var childBoxes = meta.AsSpan(4);
            // Both iinf and iloc must be direct children of meta; the Exif item id comes from iinf
            // and its file location from iloc.
            if (!TryFindBox(childBoxes, "iinf", out var iinf)
                || !TryFindBox(childBoxes, "iloc", out var iloc)) return null;

            var exifItemId = FindExifItemId(iinf);
            if (exifItemId == null) return null;
            if (!TryFindItemExtent(iloc, exifItemId.Value, out long offset, out long length))
                return null;
            // The item must be longer than 8 bytes and lie inside the file, since its offset comes
            // from iloc and is not otherwise checked.
            if (length <= 8 || length > MaxExifBytes || offset < 0 || offset + length > fs.Length)
                return null;

            var item = new byte[length];
            if (!TryReadExact(fs, offset, item)) return null;
            // "Exif" item payload starts with a 4-byte offset to the TIFF header.
            uint tiffOffset = BinaryPrimitives.ReadUInt32BigEndian(item);
            long start = 4 + tiffOffset;
            // An offset pointing past the item falls back to everything after the 4-byte prefix,
            // and TrimToTiffHeader then searches that for the TIFF header.
            return start >= item.Length ? item[4..] : item[(int)start..];
        }

        /// <summary>Walk top-level boxes; return the payload of the first matching type.</summary>
        private static byte[]? ReadTopLevelBox(FileStream fs, string type)
        {
            // Box header: a big-endian u32 size that counts the header, then a fourcc. A size of 1
            // means a 64-bit largesize in bytes 8–15, and a size of 0 means the box runs to the
            // end of the file.
            long pos = 0;
            Span<byte> hdr = stackalloc byte[16];
            while (pos + 8 <= fs.Length)
            {
                if (!TryReadExact(fs, pos, hdr[..8])) return null;
                long size = BinaryPrimitives.ReadUInt32BigEndian(hdr);
                int headerSize = 8;
                if (size == 1)
                {
                    // Re-reads the full 16 bytes at the same position to pick up the 64-bit size
                    // that follows the type.
                    if (!TryReadExact(fs, pos, hdr)) return null;
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(hdr[8..]);
                    headerSize = 16;
                }
                else if (size == 0) size = fs.Length - pos;
                // A size smaller than its own header would stop pos from advancing, so the walk
                // ends here.
                if (size < headerSize) return null;
                if (IsType(hdr[4..8], type))
                {
                    long dataLen = size - headerSize;
                    // An empty box, a box over the meta cap, or one that runs past the end of the
                    // file yields null.
                    if (dataLen <= 0 || dataLen > MaxMetaBoxBytes || pos + size > fs.Length)
                        return null;
                    var data = new byte[dataLen];
                    return TryReadExact(fs, pos + headerSize, data) ? data : null;
                }
                pos += size;
            }
            return null;
        }

        /// <summary>
        /// Same size rules as ReadTopLevelBox, applied to an in-memory run of sibling boxes; the
        /// payload returned is a slice of the input span and is not copied.
        /// </summary>
        private static bool TryFindBox(ReadOnlySpan<byte> boxes, string type,
            out ReadOnlySpan<byte> payload)
        {
            payload = default;
            int pos = 0;
            while (pos + 8 <= boxes.Length)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(boxes[pos..]);
                int headerSize = 8;
                if (size == 1)
                {
                    if (pos + 16 > boxes.Length) return false;
                    size = (long)BinaryPrimitives.ReadUInt64BigEndian(boxes[(pos + 8)..]);
                    headerSize = 16;
                }
                else if (size == 0) size = boxes.Length - pos;
                // The bounds check keeps the (int) casts and Slice below within the span, because
                // size can be no larger than boxes.Length here.
                if (size < headerSize || pos + size > boxes.Length) return false;
                if (IsType(boxes.Slice(pos + 4, 4), type))
                {
                    payload = boxes.Slice(pos + headerSize, (int)size - headerSize);
                    return true;
                }
                pos += (int)size;
            }
            return false;
        }

        /// <summary>In a full "iinf" box payload, find the item with type "Exif".</summary>
        private static uint? FindExifItemId(ReadOnlySpan<byte> iinf)
        {
            // Full-box layout: 1 byte version and 3 bytes flags, then the entry count as u16 for
            // version 0 or u32 otherwise; the count is skipped and the walk runs until the bytes
            // run out.
            if (iinf.Length < 6) return null;
            int version = iinf[0];
            int pos = version == 0 ? 6 : 8; // item_count u16 (v0) or u32 (v1+)
            while (pos + 8 <= iinf.Length)
            {
                long size = BinaryPrimitives.ReadUInt32BigEndian(iinf[pos..]);
                // A malformed infe size stops the whole search and does not skip to the next
                // entry.
                if (size < 8 || pos + size > iinf.Length) return null;
                if (IsType(iinf.Slice(pos + 4, 4), "infe"))
                {
                    var infe = iinf.Slice(pos + 8, (int)size - 8);
                    if (infe.Length >= 4)
                    {
                        int iv = infe[0]; // full box version
                        int p = 4;
                        uint itemId;
                        // Version 2 infe: 4 bytes version/flags, u16 item_ID, u16 protection index
                        // and the item_type fourcc, which is 12 bytes (p + 8). Version 3 widens
                        // the id to u32, so it needs 14 bytes (p + 10). Versions 0 and 1 have no
                        // item_type and are skipped.
                        if (iv == 2 && infe.Length >= p + 8)
                        {
                            itemId = BinaryPrimitives.ReadUInt16BigEndian(infe[p..]);
                            p += 2;
                        }
                        else if (iv >= 3 && infe.Length >= p + 10)
                        {
                            itemId = BinaryPrimitives.ReadUInt32BigEndian(infe[p..]);
                            p += 4;
                        }
                        else { pos += (int)size; continue; }
                        p += 2; // item_protection_index
                        // The id of the first infe typed "Exif" is returned, and later entries are
                        // not examined.
                        if (IsType(infe.Slice(p, 4), "Exif")) return itemId;
                    }
                }
                pos += (int)size;
            }
            return null;
        }

        /// <summary>
        /// In a full "iloc" box payload, find the first extent of the wanted item
        /// (construction_method 0 only — the encoders we care about store Exif raw).
        /// </summary>
        private static bool TryFindItemExtent(ReadOnlySpan<byte> iloc, uint wantedItemId,
            out long offset, out long length)
        {
            // Field widths come from nibbles: byte 4 holds offset_size (high) and length_size
            // (low), and byte 5 holds base_offset_size (high) and, for versions 1 and 2,
            // index_size (low).
            offset = 0;
            length = 0;
            if (iloc.Length < 8) return false;
            int version = iloc[0];
            int offsetSize = iloc[4] >> 4;
            int lengthSize = iloc[4] & 0xF;
            int baseOffsetSize = iloc[5] >> 4;
            int indexSize = version is 1 or 2 ? iloc[5] & 0xF : 0;
            // pos 6 follows the 4-byte version/flags and the two size bytes; the length check of 8
            // above already covers the u16 item count read at pos 6.
            int pos = 6;
            uint itemCount;
            if (version < 2)
            {
                itemCount = BinaryPrimitives.ReadUInt16BigEndian(iloc[pos..]);
                pos += 2;
            }
            else
            {
                if (pos + 4 > iloc.Length) return false;
                itemCount = BinaryPrimitives.ReadUInt32BigEndian(iloc[pos..]);
                pos += 4;
            }
            for (uint i = 0; i < itemCount; i++)
            {
                int idSize = version < 2 ? 2 : 4;
                // Example: version 1 with base_offset_size 4 gives 2 (id) + 2 (construction
                // method) + 2 (data reference) + 4 (base offset) + 2 (extent count) = 12 bytes
                // before the extents.
                int entryHeader = idSize + (version is 1 or 2 ? 2 : 0) + 2
                    + baseOffsetSize + 2;
                if (pos + entryHeader > iloc.Length) return false;
                uint itemId = version < 2
                    ? BinaryPrimitives.ReadUInt16BigEndian(iloc[pos..])
                    : BinaryPrimitives.ReadUInt32BigEndian(iloc[pos..]);
                pos += idSize;
                int constructionMethod = 0;
                if (version is 1 or 2)
                {
                    // construction_method is the low 4 bits of that u16; the upper bits are
                    // reserved.
                    constructionMethod = BinaryPrimitives.ReadUInt16BigEndian(iloc[pos..]) & 0xF;
                    pos += 2;
                }
                pos += 2; // data_reference_index
                long baseOffset = ReadSized(iloc, pos, baseOffsetSize);
                pos += baseOffsetSize;
                int extentCount = BinaryPrimitives.ReadUInt16BigEndian(iloc[pos..]);
                pos += 2;
                int extentIndexSize = (version is 1 or 2) ? indexSize : 0;
                int extentSize = extentIndexSize + offsetSize + lengthSize;
                // The whole extent list is checked before anything is read, so the later ReadSized
                // calls and the skip stay inside the span.
                if (pos + (long)extentCount * extentSize > iloc.Length) return false;

                if (itemId == wantedItemId)
                {
                    // Only file-offset construction (method 0) is accepted, and only the first
                    // extent is used, so an item split over several extents yields just its first
                    // piece.
                    if (constructionMethod != 0 || extentCount < 1) return false;
                    long extOffset = ReadSized(iloc, pos + extentIndexSize, offsetSize);
                    long extLength = ReadSized(iloc, pos + extentIndexSize + offsetSize, lengthSize);
                    // Example: base_offset 0, extent_offset 4096, extent_length 1200 gives 1200
                    // bytes read at file position 4096.
                    offset = baseOffset + extOffset;
                    length = extLength;
                    return length > 0;
                }
                pos += extentCount * extentSize;
            }
            return false;
        }

        /// <summary>
        /// Reads a big-endian unsigned field of 0, 2, 4 or 8 bytes, where width 0 means the field
        /// is absent and reads as 0. Any other width throws, and TryReadContainerExifTiff turns
        /// that into null.
        /// </summary>
        private static long ReadSized(ReadOnlySpan<byte> data, int pos, int size)
            => size switch
            {
                0 => 0,
                2 => BinaryPrimitives.ReadUInt16BigEndian(data[pos..]),
                4 => BinaryPrimitives.ReadUInt32BigEndian(data[pos..]),
                8 => (long)BinaryPrimitives.ReadUInt64BigEndian(data[pos..]),
                _ => throw new ArgumentException("Unsupported HEIF field size.")
            };

        /// <summary>
        /// Compares each byte with the matching char of type, so type must hold at least 4
        /// characters.
        /// </summary>
        private static bool IsType(ReadOnlySpan<byte> fourcc, string type)
            => fourcc.Length >= 4 && fourcc[0] == type[0] && fourcc[1] == type[1]
                && fourcc[2] == type[2] && fourcc[3] == type[3];

        /// <summary>
        /// Seeks to an absolute position and fills the buffer completely. The loop is needed
        /// because Read may return fewer bytes than asked for, and a read of 0 before the buffer is
        /// full means failure.
        /// </summary>
        private static bool TryReadExact(FileStream fs, long position, Span<byte> buffer)
        {
            // Ranges that start before 0 or end past the file length are refused up front, so
            // callers can pass offsets taken from file data.
            if (position < 0 || position + buffer.Length > fs.Length) return false;
            fs.Seek(position, SeekOrigin.Begin);
            int offset = 0;
            while (offset < buffer.Length)
            {
                int n = fs.Read(buffer[offset..]);
                if (n <= 0) return false;
                offset += n;
            }
            return true;
        }

        /// <summary>
        /// A missing or tiny file, or an I/O or permission error, gives a result holding only a
        /// file-name date, which may be null, with every other field null.
        /// </summary>
        public static ExifMetadata ReadMetadata(string filePath)
        {
            try
            {
                var info = new FileInfo(filePath);
                if (!info.Exists || info.Length < 12)
                    return new ExifMetadata(ParseDateFromFileName(Path.GetFileName(filePath)), null, null, null, null, null);

                // Never buffer a whole (possibly multi-GB) video for EXIF.
                int toRead = (int)Math.Min(info.Length, MaxHeaderBytes);
                var buf = new byte[toRead];
                using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite))
                {
                    // If the file shrinks between the size check and the read, the loop stops
                    // early and the rest of the buffer stays zero.
                    int total = 0;
                    while (total < toRead)
                    {
                        int n = fs.Read(buf, total, toRead - total);
                        if (n <= 0) break;
                        total += n;
                    }
                }

                // This first pass already applies the date fallbacks (file name, then modified
                // time, then created time, then now), so result.DateTaken is never null.
                var result = ReadMetadataFromBuffer(buf, Path.GetFileName(filePath),
                    info.CreationTimeUtc, info.LastWriteTimeUtc);

                // HEIF/WebP hide Exif inside their containers, away from the header bytes.
                if (LooksLikeHeif(buf) || LooksLikeWebp(buf))
                {
                    var tiff = TryReadContainerExifTiff(filePath);
                    if (tiff != null)
                    {
                        DateTimeOffset? dt = null;
                        double? lat = null, lon = null;
                        // res is seeded with the header-pass resolution, so Exif pixel tags only
                        // fill it when that pass found none. Position, camera and caption start
                        // empty, so the rebuilt result takes them from the container Exif alone.
                        string? camera = null, res = result.Resolution, caption = null;
                        ParseTiffExif(tiff, ref dt, ref lat, ref lon,
                            ref camera, ref res, ref caption);
                        // A container date, if any, replaces the header-pass date. Otherwise the
                        // header-pass value, with its fallbacks, is kept.
                        result = new ExifMetadata(dt ?? result.DateTaken, lat, lon,
                            camera, res, caption);
                    }
                }
                return result;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return new ExifMetadata(ParseDateFromFileName(Path.GetFileName(filePath)), null, null, null, null, null);
            }
        }

        /// <summary>
        /// Works on any byte prefix. PNG and JPEG are recognised by their leading bytes; every
        /// other format only gets a date from the fallbacks and null for every other field.
        /// </summary>
        public static ExifMetadata ReadMetadataFromBuffer(
            ReadOnlySpan<byte> buf,
            string fileName,
            DateTimeOffset? fallbackCreated = null,
            DateTimeOffset? fallbackModified = null)
        {
            DateTimeOffset? dateTaken = null;
            double? lat = null, lon = null;
            string? camera = null, resolution = null, comment = null;

            // PNG: resolution lives in the IHDR chunk (big-endian at byte 16 / 20); no Exif.
            if (buf.Length >= 24 && buf[0] == 0x89 && buf[1] == 0x50
                && buf[2] == 0x4E && buf[3] == 0x47)
            {
                uint pw = BinaryPrimitives.ReadUInt32BigEndian(buf.Slice(16, 4));
                uint ph = BinaryPrimitives.ReadUInt32BigEndian(buf.Slice(20, 4));
                if (pw > 0 && ph > 0) resolution = $"{pw} × {ph}";
            }

            // Parse JPEG markers
            if (buf.Length > 4 && buf[0] == 0xFF && buf[1] == 0xD8)
            {
                // The scan starts after the SOI marker, and stray bytes that are not 0xFF are
                // skipped one at a time until a marker is found.
                int pos = 2;
                while (pos + 4 <= buf.Length)
                {
                    if (buf[pos] != 0xFF) { pos++; continue; }
                    byte marker = buf[pos + 1];
                    if (marker == 0xFF) { pos++; continue; }       // fill byte
                    // Entropy-coded image data follows SOS, so no further metadata segments are
                    // looked for.
                    if (marker is 0xD9 or 0xDA) break;              // end of image / start of scan
                    if (pos + 4 > buf.Length) break;
                    // The segment length counts its own two bytes but not the 0xFF marker pair, so
                    // the next marker starts at pos + 2 + segLen.
                    ushort segLen = BinaryPrimitives.ReadUInt16BigEndian(buf.Slice(pos + 2, 2));
                    if (segLen < 2) break;

                    // Real pixel size: from the SOF frame header, not the (possibly
                    // orientation-swapped) Exif dimension tags.
                    if (marker is 0xC0 or 0xC1 or 0xC2 && pos + 9 <= buf.Length)
                    {
                        ushort fh = BinaryPrimitives.ReadUInt16BigEndian(buf.Slice(pos + 5, 2));
                        ushort fw = BinaryPrimitives.ReadUInt16BigEndian(buf.Slice(pos + 7, 2));
                        if (fw > 0 && fh > 0) resolution = $"{fw} × {fh}";
                    }

                    // APP1 marker containing Exif
                    if (marker == 0xE1 && pos + 10 <= buf.Length && pos + 2 + segLen <= buf.Length)
                    {
                        var seg = buf.Slice(pos + 4, segLen - 2);
                        // 14 bytes is the 6-byte "Exif\0\0" signature plus the minimal 8-byte TIFF
                        // header.
                        if (seg.Length >= 14 && seg[0] == 0x45 && seg[1] == 0x78 && seg[2] == 0x69
                            && seg[3] == 0x66 && seg[4] == 0x00 && seg[5] == 0x00)
                        {
                            ParseTiffExif(seg.Slice(6), ref dateTaken, ref lat, ref lon,
                                ref camera, ref resolution, ref comment);
                        }
                    }
                    // Every Exif APP1 segment is parsed in turn, so a later one can overwrite
                    // camera, comment, position or date from an earlier one.
                    pos += 2 + segLen;
                }
            }

            // The fallback order is file-name date, then last-write time, then creation time, then
            // the current UTC time, so dateTaken is always set.
            dateTaken ??= ParseDateFromFileName(fileName)
                ?? fallbackModified
                ?? fallbackCreated
                ?? DateTimeOffset.UtcNow;

            return new ExifMetadata(dateTaken, lat, lon, camera, resolution, comment);
        }

        /// <summary>
        /// All offsets are relative to the start of the TIFF data. The ref parameters let a caller
        /// seed values: the IFD0 date, the comment and the resolution only fill gaps, while the
        /// Exif-IFD dates, UserComment, camera and GPS values overwrite.
        /// </summary>
        private static void ParseTiffExif(
            ReadOnlySpan<byte> tiff,
            ref DateTimeOffset? dateTaken,
            ref double? lat,
            ref double? lon,
            ref string? camera,
            ref string? resolution,
            ref string? comment)
        {
            if (tiff.Length < 8) return;
            bool le = tiff[0] == (byte)'I' && tiff[1] == (byte)'I';
            bool be = tiff[0] == (byte)'M' && tiff[1] == (byte)'M';
            if (!le && !be) return;

            uint ifd0 = ReadU32(tiff, 4, le);
            // The IFD0 offset must leave room for its 2-byte entry count; the cast to long keeps
            // the addition from wrapping.
            if ((long)ifd0 + 2 > tiff.Length) return;

            string? make = null, model = null;
            uint exifIfd = 0, gpsIfd = 0;

            ushort entries = ReadU16(tiff, (int)ifd0, le);
            // At most 64 entries are read, which bounds the work on corrupt counts; each entry is
            // checked against the span end before it is read.
            for (int i = 0; i < Math.Min(entries, (ushort)64); i++)
            {
                // Each IFD entry is 12 bytes: u16 tag, u16 type, u32 count, and a u32 that holds
                // either the value or an offset to it.
                int e = (int)ifd0 + 2 + i * 12;
                if (e + 12 > tiff.Length) break;
                ushort tag = ReadU16(tiff, e, le);
                ushort type = ReadU16(tiff, e + 2, le);
                uint count = ReadU32(tiff, e + 4, le);
                uint value = ReadU32(tiff, e + 8, le);

                // Tags handled here: 0x010F Make, 0x0110 Model, 0x8769 and 0x8825 pointers to the
                // Exif and GPS IFDs, 0x0132 DateTime and 0x010E ImageDescription.
                switch (tag)
                {
                    case 0x010F: make = ReadAscii(tiff, type, count, e + 8, value); break;
                    case 0x0110: model = ReadAscii(tiff, type, count, e + 8, value); break;
                    case 0x8769: exifIfd = value; break;
                    case 0x8825: gpsIfd = value; break;
                    // IFD0 DateTime is used only when no date has been found yet. DateTimeOriginal
                    // or Digitized in the Exif sub-IFD overrides it afterwards, and the original
                    // wins over the digitized date.
                    case 0x0132: if (dateTaken == null) dateTaken = ParseExifDate(ReadAscii(tiff, type, count, e + 8, value)); break;
                    // ImageDescription only fills an empty comment, and a UserComment from the
                    // Exif IFD replaces it later.
                    case 0x010E: if (comment == null) comment = ReadAscii(tiff, type, count, e + 8, value); break;
                }
            }

            // The model is used alone when it already starts with the make. Example: make "Acme"
            // and model "Acme X1" give "Acme X1", while model "X1" gives "Acme X1". An empty make
            // also leaves the model alone, since every string starts with "".
            if (!string.IsNullOrWhiteSpace(make) || !string.IsNullOrWhiteSpace(model))
            {
                make = make?.Trim() ?? "";
                model = model?.Trim() ?? "";
                camera = model.StartsWith(make, StringComparison.OrdinalIgnoreCase)
                    ? model : (make + " " + model).Trim();
            }

            // Exif sub-IFD: DateTimeOriginal, UserComment, real pixel size.
            uint pxX = 0, pxY = 0;
            // Set once DateTimeOriginal (0x9003) has been taken, after which DateTimeDigitized
            // (0x9004) no longer replaces the date.
            bool original = false;
            if (exifIfd > 0 && (long)exifIfd + 2 <= tiff.Length)
            {
                ushort n = ReadU16(tiff, (int)exifIfd, le);
                for (int i = 0; i < Math.Min(n, (ushort)64); i++)
                {
                    int e = (int)exifIfd + 2 + i * 12;
                    if (e + 12 > tiff.Length) break;
                    ushort tag = ReadU16(tiff, e, le);
                    ushort type = ReadU16(tiff, e + 2, le);
                    uint count = ReadU32(tiff, e + 4, le);
                    uint value = ReadU32(tiff, e + 8, le);

                    if (tag is 0x9003 or 0x9004)
                    {
                        var t = ParseExifDate(ReadAscii(tiff, type, count, e + 8, value));
                        // Example: if 0x9004 comes first it sets the date with original still
                        // false, and a later 0x9003 replaces it. If 0x9003 comes first, a later
                        // 0x9004 is ignored. Either one overrides an IFD0 DateTime or a date the
                        // caller seeded.
                        if (t != null && !original) { dateTaken = t; original = tag == 0x9003; }
                        continue;
                    }
                    if (tag == 0x9286) // UserComment
                    {
                        var text = ReadUserComment(tiff, count, value);
                        // Embedded NULs, such as those from a UTF-16 payload decoded as UTF-8, are
                        // removed, and only non-blank text replaces the comment.
                        if (!string.IsNullOrWhiteSpace(text)) comment = text.Replace("\0", "");
                        continue;
                    }
                    // PixelXDimension may be SHORT (type 3), held in the first two bytes of the
                    // value field in file byte order, or LONG, held in the whole field.
                    if (tag == 0xA002) pxX = type == 3 ? ReadU16(tiff, e + 8, le) : value;
                    if (tag == 0xA003) pxY = type == 3 ? ReadU16(tiff, e + 8, le) : value;
                }
                // Exif pixel sizes only fill an empty resolution, so a PNG IHDR or a JPEG SOF read
                // earlier takes precedence.
                if (resolution == null && pxX > 0 && pxY > 0)
                    resolution = $"{pxX} × {pxY}";
            }

            if (gpsIfd > 0 && (long)gpsIfd + 2 <= tiff.Length)
            {
                ushort n = ReadU16(tiff, (int)gpsIfd, le);
                // North and East are assumed when the reference tags are missing.
                string latRef = "N", lonRef = "E";
                double? latV = null, lonV = null;
                for (int i = 0; i < Math.Min(n, (ushort)32); i++)
                {
                    int e = (int)gpsIfd + 2 + i * 12;
                    if (e + 12 > tiff.Length) break;
                    ushort tag = ReadU16(tiff, e, le);
                    ushort type = ReadU16(tiff, e + 2, le);
                    uint count = ReadU32(tiff, e + 4, le);
                    uint value = ReadU32(tiff, e + 8, le);
                    switch (tag)
                    {
                        case 0x01: latRef = ReadAscii(tiff, type, count, e + 8, value) ?? "N"; break;
                        case 0x02: latV = ReadGpsCoordinate(tiff, type, count, value, le); break;
                        case 0x03: lonRef = ReadAscii(tiff, type, count, e + 8, value) ?? "E"; break;
                        case 0x04: lonV = ReadGpsCoordinate(tiff, type, count, value, le); break;
                    }
                }
                // Both coordinates are needed, so a lone latitude or longitude is dropped.
                if (latV != null && lonV != null)
                {
                    // S and W references make the value negative; any other text, including an
                    // empty one, keeps it positive.
                    lat = latRef.StartsWith("S", StringComparison.OrdinalIgnoreCase) ? -latV : latV;
                    lon = lonRef.StartsWith("W", StringComparison.OrdinalIgnoreCase) ? -lonV : lonV;
                }
            }
        }

        /// <summary>
        /// GPS latitude and longitude are three RATIONALs (degrees, minutes, seconds), 24 bytes
        /// stored at the offset. Example: 40/1, 26/1 and 462000/10000 give 40 + 26/60 + 46.2/3600 ≈
        /// 40.4462.
        /// </summary>
        private static double? ReadGpsCoordinate(ReadOnlySpan<byte> tiff, ushort type, uint count,
            uint offset, bool le)
        {
            if (type != 5 || count < 3 || (long)offset + 24 > tiff.Length) return null;
            double d = ReadRational(tiff, (int)offset, le);
            double m = ReadRational(tiff, (int)offset + 8, le);
            double s = ReadRational(tiff, (int)offset + 16, le);
            if (!double.IsFinite(d) || !double.IsFinite(m) || !double.IsFinite(s)) return null;
            return d + m / 60.0 + s / 3600.0;
        }

        private static double ReadRational(ReadOnlySpan<byte> tiff, int pos, bool le)
        {
            uint n = ReadU32(tiff, pos, le);
            uint dd = ReadU32(tiff, pos + 4, le);
            // A zero denominator reads as 0 instead of infinity or NaN.
            return dd == 0 ? 0 : (double)n / dd;
        }

        /// <summary>
        /// Only ASCII-typed (type 2) values up to 512 bytes are read. Up to 4 bytes sit inline in
        /// the value field, longer ones at the offset. The bytes are decoded as UTF-8 and trailing
        /// NULs and whitespace are trimmed.
        /// </summary>
        private static string? ReadAscii(ReadOnlySpan<byte> tiff, ushort type, uint count, int inlinePos, uint offset)
        {
            if (type != 2 || count == 0 || count > 512) return null;
            // Offsets of 2^31 or more become negative through the unchecked cast and are rejected
            // by the pos < 0 test.
            int pos = count <= 4 ? inlinePos : unchecked((int)offset);
            if (pos < 0 || pos + count > tiff.Length) return null;
            return Encoding.UTF8.GetString(tiff.Slice(pos, (int)count)).TrimEnd('\0').Trim();
        }

        // UserComment = 8-byte character-code prefix + text; we only write plain text.
        private static string? ReadUserComment(ReadOnlySpan<byte> tiff, uint count, uint offset)
        {
            // The count includes the 8-byte character-code prefix, so at least one byte of text is
            // needed, and more than 8192 bytes are refused. Such counts always exceed 4, so the
            // value field is read as an offset and the tag type is not checked.
            if (count <= 8 || count > 8192 || (long)offset + count > tiff.Length) return null;
            var raw = tiff.Slice((int)offset, (int)count);
            var text = raw[8..]; // skip the "ASCII\0\0\0" / "UNICODE\0" code-character prefix
            return Encoding.UTF8.GetString(text).Trim('\0', ' ');
        }

        /// <summary>
        /// ReadU16 and ReadU32 read little- or big-endian according to the TIFF byte order; Slice
        /// throws if pos is out of range, so callers check bounds first.
        /// </summary>
        private static ushort ReadU16(ReadOnlySpan<byte> b, int pos, bool le)
            => le ? BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(pos, 2))
                  : BinaryPrimitives.ReadUInt16BigEndian(b.Slice(pos, 2));

        private static uint ReadU32(ReadOnlySpan<byte> b, int pos, bool le)
            => le ? BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(pos, 4))
                  : BinaryPrimitives.ReadUInt32BigEndian(b.Slice(pos, 4));

        // ---------- Dates ----------

        public static DateTimeOffset? ParseExifDate(string? text)
        {
            // Accepts the Exif colon form and the dash, slash and seconds-less variants, all with
            // exact digit widths; AssumeLocal makes the result carry the local time-zone offset.
            if (string.IsNullOrWhiteSpace(text)) return null;
            var t = text.Trim();
            string[] formats = { "yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy:MM:dd HH:mm", "yyyy/MM/dd HH:mm:ss" };
            if (DateTime.TryParseExact(t, formats, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dt))
                return new DateTimeOffset(dt);
            return null;
        }

        /// <summary>
        /// Recover capture date from a "YYYYMMDD_HHMMSS" style name.
        /// Only a real 4-digit year (20xx) is accepted.
        /// </summary>
        public static DateTimeOffset? ParseDateFromFileName(string fileName)
        {
            // Group d is 20 followed by six digits and group t is 6 to 9 digits after an
            // underscore or dash, so names such as YYYYMMDD_HHMMSS or YYYYMMDD-HHMMSSmmm match.
            var m = PhoneFilenameDateRegex().Match(fileName);
            if (!m.Success)
            {
                // daily cameras use bare date names with no time ("20140828.jpg")
                var dm = PhoneFilenameDateOnlyRegex().Match(fileName);
                // The date-only form is accepted only when it parses as a real calendar date, has
                // a year of at least 2000, and is no more than two days after the local now.
                if (dm.Success
                    && DateTime.TryParseExact(dm.Groups["d"].Value, "yyyyMMdd",
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var dOnly)
                    && dOnly is { Year: >= 2000 } && dOnly <= DateTime.Now.AddDays(2))
                {
                    return new DateTimeOffset(dOnly.AddHours(12)); // noon, like a date-only timestamp
                }
                return null;
            }
            var d = m.Groups["d"].Value;
            var t = m.Groups["t"].Value;
            // Extra time digits, such as milliseconds, are cut off so the fixed yyyyMMdd_HHmmss
            // format can parse the rest.
            if (t.Length > 6) t = t.Substring(0, 6);
            // An impossible time such as hour 25 makes this fail and return null, without falling
            // back to the date-only pattern.
            if (DateTime.TryParseExact(d + "_" + t, "yyyyMMdd_HHmmss", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeLocal, out var dt))
                return new DateTimeOffset(dt);
            return null;
        }

        // ---------- Hash-lite ----------

        public static string ComputeSampleHash(string fullPath, long sizeBytes)
        {
            // Returns an empty string for a non-positive size, a missing file or an I/O or
            // permission error. The caller's sizeBytes is used, not the measured length, both in
            // the hash and to place the tail read.
            if (sizeBytes <= 0 || !File.Exists(fullPath)) return "";
            try
            {
                using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                // Mixing in the decimal size keeps files that share a head and tail but differ in
                // length from hashing the same.
                hasher.AppendData(Encoding.ASCII.GetBytes(sizeBytes.ToString(CultureInfo.InvariantCulture)));
                var buf = new byte[32768];
                using var fs = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                // A single Read is made for the head, so fewer bytes than requested may be hashed.
                int n = fs.Read(buf, 0, (int)Math.Min(sizeBytes, buf.Length));
                if (n > 0) hasher.AppendData(buf.AsSpan(0, n));

                // Example: 50000 bytes hash the head 0–32767 and then a tail of min(17232, 32768)
                // = 17232 bytes from offset 32768, so the two never overlap. A 100000-byte file
                // takes its 32768-byte tail from offset 67232.
                if (sizeBytes > 32768)
                {
                    int tail = (int)Math.Min(sizeBytes - 32768, 32768);
                    fs.Seek(sizeBytes - tail, SeekOrigin.Begin);
                    int t = fs.Read(buf, 0, tail);
                    if (t > 0) hasher.AppendData(buf.AsSpan(0, t));
                }
                // Only the first 16 hex characters (64 bits) of the SHA-256 are kept, lowercased,
                // after a "sha256:" prefix.
                return "sha256:" + Convert.ToHexString(hasher.GetHashAndReset())[..16].ToLowerInvariant();
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
        }

        // ---------- EXIF injection ----------

        /// <summary>
        /// Insert an APP1 EXIF segment right after the SOI of a JPEG, carrying GPS lat/lon
        /// and DateTimeOriginal. Existing Exif in the input (if any) is ignored — this is
        /// called when the source had none. All original image data is preserved verbatim.
        /// </summary>
        public static byte[] InjectExifIntoJpeg(byte[] jpegBytes, DateTimeOffset dateTaken,
            double? latitude, double? longitude, string make = "Samsung", string model = "SM-S928U",
            string? description = null)
        {
            // Input that does not start with the SOI marker is returned as the same array,
            // unchanged.
            if (jpegBytes.Length < 4 || jpegBytes[0] != 0xFF || jpegBytes[1] != 0xD8)
                return jpegBytes;

            var app1 = BuildApp1ExifSegment(dateTaken, latitude, longitude, make, model, description);
            // Layout: SOI, the new APP1 segment, then every byte of the input after its own SOI.
            var output = new byte[2 + app1.Length + (jpegBytes.Length - 2)];
            output[0] = 0xFF; output[1] = 0xD8;
            Buffer.BlockCopy(app1, 0, output, 2, app1.Length);
            Buffer.BlockCopy(jpegBytes, 2, output, 2 + app1.Length, jpegBytes.Length - 2);
            return output;
        }

        /// <summary>
        /// Builds the TIFF in a stream, with every offset being a position in that stream as TIFF
        /// requires. The order is header, a zeroed IFD0 block, out-of-line strings, the Exif IFD
        /// and the GPS IFD; IFD0 is then written back once all offsets are known.
        /// </summary>
        private static byte[] BuildApp1ExifSegment(DateTimeOffset dateTaken, double? latitude,
            double? longitude, string make, string model, string? description)
        {
            using var ms = new MemoryStream();
            using var w = new BinaryWriter(ms, Encoding.UTF8, true);

            // TIFF header (little-endian), IFD0 right after the 8-byte header
            w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42); w.Write((uint)8);

            // Prepare count-prefixed string payloads (counts include the trailing NUL)
            byte[] makeBytes = AsciiNullTerminated(make);
            byte[] modelBytes = AsciiNullTerminated(model);
            // The date is converted to local time; the same bytes serve both IFD0 DateTime and
            // Exif DateTimeOriginal.
            byte[] dateBytes = AsciiNullTerminated(dateTaken.ToLocalTime()
                .ToString("yyyy:MM:dd HH:mm:ss", CultureInfo.InvariantCulture));
            byte[] descBytes = AsciiNullTerminated(description ?? "");

            bool hasGps = latitude.HasValue && longitude.HasValue;
            bool hasDesc = !string.IsNullOrWhiteSpace(description);
            // Entries are added in ascending tag order (0x010E, 0x010F, 0x0110, 0x0132, 0x8769,
            // 0x8825), the order TIFF readers expect within an IFD.
            var ifd0Entries = new System.Collections.Generic.List<(ushort tag, ushort type, uint count, byte[]? data, bool isLong)>();
            if (hasDesc)
                ifd0Entries.Add((0x010E, 2, (uint)descBytes.Length, descBytes, false));
            ifd0Entries.Add((0x010F, 2, (uint)makeBytes.Length, makeBytes, false));     // Make
            ifd0Entries.Add((0x0110, 2, (uint)modelBytes.Length, modelBytes, false));    // Model
            ifd0Entries.Add((0x0132, 2, (uint)dateBytes.Length, dateBytes, false));      // DateTime
            ifd0Entries.Add((0x8769, 4, 1, null, true));                                 // ExifIFDPointer
            if (hasGps) ifd0Entries.Add((0x8825, 4, 1, null, true));                     // GPSInfoIFDPointer

            const int Ifd0Offset = 8;
            // Example: with GPS and no description there are 5 entries, so IFD0 takes 2 + 60 + 4 =
            // 66 bytes at offsets 8–73 and the first string starts at offset 74.
            int ifd0Size = 2 + ifd0Entries.Count * 12 + 4;
            w.Write(new byte[ifd0Size]); // patched in below

            var pendingLongs = new System.Collections.Generic.List<(ushort tag, ushort type, uint count, uint value)>();
            foreach (var entry in ifd0Entries)
            {
                if (entry.isLong)
                {
                    pendingLongs.Add((entry.tag, entry.type, entry.count, 0));
                    continue;
                }
                // Values of up to 4 bytes sit left-justified in the value field; reading them back
                // as little-endian makes the later uint write reproduce the same bytes. Example: a
                // model of two ASCII characters plus NUL is 3 bytes and is stored inline.
                if (entry.data!.Length <= 4)
                {
                    var inline = new byte[4];
                    Buffer.BlockCopy(entry.data, 0, inline, 0, entry.data.Length);
                    pendingLongs.Add((entry.tag, entry.type, entry.count, BinaryPrimitives.ReadUInt32LittleEndian(inline)));
                }
                else
                {
                    // Longer strings are written at the current position, which becomes their
                    // offset, and padded to an even offset so the next structure starts
                    // word-aligned.
                    uint offset = (uint)ms.Position;
                    w.Write(entry.data);
                    if (ms.Position % 2 != 0) w.Write((byte)0);
                    pendingLongs.Add((entry.tag, entry.type, entry.count, offset));
                }
            }

            // Exif sub-IFD
            uint exifIfdOffset = (uint)ms.Position;
            w.Write((ushort)1);
            uint userCommentOffset = exifIfdOffset + 2 + 12 + 4;
            w.Write((ushort)0x9003);
            w.Write((ushort)2);
            w.Write((uint)dateBytes.Length);
            w.Write(userCommentOffset);
            w.Write((uint)0);
            w.Write(dateBytes);
            if (ms.Position % 2 != 0) w.Write((byte)0);

            // GPS sub-IFD
            uint gpsIfdOffset = 0;
            if (hasGps)
            {
                gpsIfdOffset = (uint)ms.Position;
                double lat = latitude!.Value, lon = longitude!.Value;
                byte latRefByte = (byte)(lat < 0 ? 'S' : 'N');
                byte lonRefByte = (byte)(lon < 0 ? 'W' : 'E');

                // Rationals follow the 4 entries. Latitude's 24 bytes come first, then longitude's
                // at +24.
                uint rationalsOffset = gpsIfdOffset + 2 + 48 + 4; // 4 entries * 12 + next IFD
                w.Write((ushort)4); // entry count
                // LatitudeRef (2 count 2)
                w.Write((ushort)0x1); w.Write((ushort)2); w.Write((uint)2);
                // Each reference is one letter plus NUL (count 2), so it fits inline.
                w.Write(new byte[] { latRefByte, 0, 0, 0 });
                // Latitude (5 count 3), rationals at rationalsOffset
                w.Write((ushort)0x2); w.Write((ushort)5); w.Write((uint)3);
                w.Write(rationalsOffset);
                // LongitudeRef (2 count 2)
                w.Write((ushort)0x3); w.Write((ushort)2); w.Write((uint)2);
                w.Write(new byte[] { lonRefByte, 0, 0, 0 });
                // Longitude (5 count 3), rationals at rationalsOffset + 24
                w.Write((ushort)0x4); w.Write((ushort)5); w.Write((uint)3);
                w.Write(rationalsOffset + 24);
                w.Write((uint)0); // next IFD

                WriteDmsRationals(w, Math.Abs(lat));
                WriteDmsRationals(w, Math.Abs(lon));
            }

            // Patch IFD0 entries now that all offsets are known
            ms.Seek(Ifd0Offset, SeekOrigin.Begin);
            w.Write((ushort)pendingLongs.Count);
            foreach (var e in pendingLongs)
            {
                w.Write(e.tag);
                w.Write(e.type);
                w.Write(e.count);
                uint value;
                switch (e.tag)
                {
                    case 0x8769: value = exifIfdOffset; break;
                    case 0x8825: value = gpsIfdOffset; break;
                    default: value = e.value; break;
                }
                w.Write(value);
            }
            // A next-IFD of zero marks IFD0 as the only top-level IFD.
            w.Write((uint)0); // next IFD

            var tiff = ms.ToArray();
            // The length field covers its own 2 bytes, the 6-byte "Exif\0\0" and the TIFF.
            // Example: a 200-byte TIFF gives segmentLength 206, lenField 208 and a 210-byte
            // segment including the FF E1 marker.
            int segmentLength = 6 + tiff.Length; // "Exif\0\0" + TIFF, + 2 length bytes
            ushort lenField = (ushort)(2 + segmentLength);
            var segment = new byte[2 + lenField];
            segment[0] = 0xFF; segment[1] = 0xE1;
            BinaryPrimitives.WriteUInt16BigEndian(segment.AsSpan(2, 2), lenField);
            segment[4] = 0x45; segment[5] = 0x78; segment[6] = 0x69; segment[7] = 0x66;
            segment[8] = 0x00; segment[9] = 0x00;
            Buffer.BlockCopy(tiff, 0, segment, 10, tiff.Length);
            return segment;
        }

        /// <summary>
        /// Splits non-negative decimal degrees into whole degrees, whole minutes and seconds with a
        /// denominator of 10000 (1/10000 s precision); callers pass Math.Abs and record the sign in
        /// the reference tags. Example: 12.3456 gives 12/1, 20/1 and 441600/10000 (44.16 s).
        /// </summary>
        private static void WriteDmsRationals(BinaryWriter w, double decimalDegrees)
        {
            uint deg = (uint)Math.Floor(decimalDegrees);
            double remMin = (decimalDegrees - deg) * 60.0;
            uint min = (uint)Math.Floor(remMin);
            uint secRational = (uint)Math.Round((remMin - min) * 60.0 * 10000.0);
            w.Write(deg); w.Write(1u);
            w.Write(min); w.Write(1u);
            w.Write(secRational); w.Write(10000u);
        }

        /// <summary>
        /// Despite its name it encodes UTF-8, so non-ASCII characters take several bytes and the
        /// count counts bytes; one zero byte is appended as the terminator.
        /// </summary>
        private static byte[] AsciiNullTerminated(string s)
        {
            var b = Encoding.UTF8.GetBytes(s);
            var result = new byte[b.Length + 1];
            Buffer.BlockCopy(b, 0, result, 0, b.Length);
            return result;
        }

        /// <summary>
        /// The date must begin with 20, and the time group allows up to three extra digits beyond
        /// HHmmss.
        /// </summary>
        [GeneratedRegex(@"(?<d>20\d{6})[_-](?<t>\d{6,9})", RegexOptions.Compiled)]
        private static partial Regex PhoneFilenameDateRegex();

        // date-only daily-camera names like "20140828.jpg" (no time component)
        [GeneratedRegex(@"(?<![0-9])(?<d>20\d{6})(?![0-9])", RegexOptions.Compiled)]
        private static partial Regex PhoneFilenameDateOnlyRegex();
    }
}
