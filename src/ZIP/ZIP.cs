/*
 * Packs a single file into an in-memory zip archive and reads back the first entry of such an
 * archive as bytes or as UTF-8 text, using SharpZipLib streams over MemoryStream. Zip writes one
 * entry with its size and CRC set before the data, and Unzip and UnzipString size their buffers
 * from that entry's Size. The two readers return null on null input, on an archive with no entries
 * or on any exception, while Zip lets file errors reach the caller.
 */
using System;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Checksum;
using ICSharpCode.SharpZipLib.Zip.Compression;
using System.IO;
namespace Programer.ZIP
{
    public static class ZIP
    {
        /// <summary>
        /// UnZip byte[] sa prethodnim ziped-om
        /// </summary>
        public static byte[] Unzip(byte[] ziped)
        {
            try
            {
                if (ziped != null)
                {
                    MemoryStream strm = new MemoryStream(ziped);
                    ZipInputStream zipStream = new ZipInputStream(strm);
                    ZipEntry theEntry = null;
                    // Only the first entry is read; any further entries are ignored.
                    if ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        // The buffer is sized from the entry's Size taken from its header.
                        int size = (int)theEntry.Size;
                        byte[] unziped = new byte[size];
                        int ukupno = 0;
                        // Each Read continues at the offset already reached; once the buffer is
                        // full, a zero-length read returns 0 and ends the loop. With Size 1000,
                        // reads of 600 and 400 are followed by a read of 0 bytes.
                        do
                        {
                            size = zipStream.Read(unziped, ukupno, unziped.Length - ukupno);
                            ukupno += size;
                        } while (size != 0);
                        zipStream.Close();
                        return unziped;
                    }
                    else return null;                    
                }
                else return null;
            }

            catch (Exception)
            {
                // Any failure, including a corrupt archive, gives null.
                return null;
            }
        }
        public static string UnzipString(byte[] ziped)
        {
            try
            {
                if (ziped != null)
                {
                    MemoryStream strm = new MemoryStream(ziped);
                    ZipInputStream zipStream = new ZipInputStream(strm);
                    ZipEntry theEntry;
                    // Only the first entry is used; a null or empty-entry archive gives null.
                    if ((theEntry = zipStream.GetNextEntry()) != null)
                    {
                        int size = (int)theEntry.Size;
                        byte[] unziped = new byte[size];
                        int ukupno = 0;
                        do
                        {
                            // Each Read goes on at the offset the last one reached, as in Unzip.
                            size = zipStream.Read(unziped, ukupno, unziped.Length - ukupno);
                            ukupno += size;
                        } while (0 < size);
                        zipStream.Close();
                        // Decoded as UTF-8.
                        return Encoding.UTF8.GetString(unziped,0,unziped.Length);
                    }
                    else return null;
                }
                else return null;
            }

            catch (Exception)
            {
                // Any failure, including a decoding error in the stream, gives null.
                return null;
            }
        }
        public static byte[] Zip(string FilePath)
        {
            // The name is the part after the last backslash, for example "C:\\img\\a.bmp" gives
            // "a.bmp"; a path with no backslash is used whole.
            string entryName = FilePath.Substring(FilePath.LastIndexOf('\\') + 1);
            FileStream fs = File.Open(FilePath, FileMode.Open);
            Crc32 crc = new Crc32();
            byte[] img = new byte[fs.Length];
            // The whole file is read into img in a single Read call.
            fs.Read(img, 0, (int)fs.Length);

            MemoryStream ms = new MemoryStream();
            ZipOutputStream zipOut = new ZipOutputStream(ms);
            zipOut.SetLevel(Deflater.BEST_COMPRESSION);
            ZipEntry entry = new ZipEntry(entryName);
            entry.DateTime = DateTime.Now;
            // Size and CRC are set from the full file bytes before PutNextEntry, so the entry
            // header already carries them.
            entry.Size = fs.Length;
            crc.Reset();
            crc.Update(img);
            entry.Crc = crc.Value;
            zipOut.PutNextEntry(entry);
            zipOut.Write(img, 0, img.Length);
            // Finish writes the archive's closing records into ms, so ToArray has to come after it
            // to return a complete archive.
            zipOut.Finish();
            
            fs.Close();
            byte[] zipedImg = ms.ToArray();
            
            zipOut.Close();
            return zipedImg;
        }
    }
}
