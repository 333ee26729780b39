using System;
using System.IO;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;

namespace Storage.CrmDataProvider.Compression
{
    /// <summary>
    /// Builds and reads zip archives entirely in memory, without touching disk.
    /// </summary>
    public class ZipInMemory
    {
        public ZipInMemory()
        {
        }

        /// <summary>
        /// Writes the whole source, from offset 0 to its Length, as one entry and ignores the
        /// source's Position. The returned stream is rewound to 0 and owned by the caller.
        /// </summary>
        public static MemoryStream Zip(MemoryStream inSource, string inEntryName = "content.txt", CompressionLevel compressionLevel = CompressionLevel.Optimal)
        {
            MemoryStream memoryStream = new MemoryStream();
            // leaveOpen is true so the archive can be disposed, which writes the central
            // directory, without closing the returned stream.
            using (ZipArchive zipArchive = new ZipArchive(memoryStream, ZipArchiveMode.Create, true))
            {
                ZipArchiveEntry entry = zipArchive.CreateEntry(inEntryName, compressionLevel);
                using (Stream zipEntryStream = entry.Open())
                {
                    try
                    {
                        // GetBuffer throws UnauthorizedAccessException for a stream that does not
                        // expose its buffer; the fallback copies the bytes with ToArray.
                        zipEntryStream.Write(inSource.GetBuffer(), 0, (int)inSource.Length);
                    }
                    catch
                    {
                        zipEntryStream.Write(inSource.ToArray(), 0, (int)inSource.Length);
                    }
                }
            }
            // Reading can start only after the archive is disposed above, because the zip is
            // incomplete until then.
            memoryStream.Position = 0;
            return memoryStream;
        }

        /// <summary>
        /// Unzip data in memory (do NOT write files to file system)
        /// </summary>
        /// <param name="inB64EncodedZipStream">base64 encoded array of bytes</param>
        /// <param name="inEntryNameFilter">List of file names to unzip (potentially better than "in Lambda")</param>
        /// <returns>Dictionary with stream content, where Key is entry name</returns>
		public static Dictionary<string, Byte[]> Unzip(string inB64EncodedZipStream, List<string> inEntryNameFilter = null)
        {
            Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();

            //Decode back to a stream
            byte[] inputData = Convert.FromBase64String(inB64EncodedZipStream);
            var inputStream = new MemoryStream(inputData);

            //Actual unzip
            using (ZipArchive dZip = new ZipArchive(inputStream, ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry filePart in dZip.Entries)
                {
                    //Filter out entries not listed in EntryNameFilter
                    //Filter on File name, NOT the entire path
                    if (inEntryNameFilter == null || inEntryNameFilter.Where(x => filePart.FullName.EndsWith(x)).FirstOrDefault() != default(string))
                    {
                        //Read data from a file part
                        using (Stream stream = filePart.Open())
                        {
                            //Write data from entry to output stream
                            using (var outputStream = new MemoryStream())
                            {
                                stream.CopyTo(outputStream);
                                outputStream.Position = 0;
                                // Keys are full entry paths, so two entries with the same path
                                // throw ArgumentException.
                                result.Add(filePart.FullName, outputStream.ToArray());
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Unzip data in memory (do NOT write files to file system)
        /// </summary>
        /// <param name="bytes">zip archive content; the stream is closed afterwards</param>
        /// <param name="inEntryNameFilter">List of file names to unzip</param>
        /// <returns>Dictionary with stream content, where Key is entry name</returns>
        public static Dictionary<string, Byte[]> Unzip(MemoryStream bytes, List<string> inEntryNameFilter = null)
        {
            var entries = new Dictionary<string, byte[]>();

            using (var archive = new ZipArchive(bytes, ZipArchiveMode.Read, false))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    //Keep only entries whose name ends with one of the filter names
                    bool isWanted = inEntryNameFilter == null || inEntryNameFilter.FirstOrDefault(name => entry.FullName.EndsWith(name)) != null;
                    if (!isWanted)
                    {
                        continue;
                    }

                    using (Stream entryStream = entry.Open())
                    using (var content = new MemoryStream())
                    {
                        entryStream.CopyTo(content);
                        entries.Add(entry.FullName, content.ToArray());
                    }
                }
            }
            return entries;
        }
    }
}
