/*
 * Compresses one log file into a zip beside it, using SharpZipLib loaded at run time from the
 * folder of the executing assembly. The assembly is loaded once and cached in a static field.
 * ZipLogFile finds the output-stream and entry types by name and drives them through reflection,
 * so there is no compile-time reference to the library. A static lock lets only one thread zip at
 * a time, and every failure surfaces as a false return.
 */
using System;
using System.Reflection;
using System.IO;

namespace Storage.CrmDataProvider.PerfectCoding
{
    public class ZipFunctions
    {
        /// <summary>
        /// Shared by all callers, so only one zip is written at a time in the process.
        /// </summary>
        private static object _lockObject = new object();

        private static Assembly _zipAssembly = null;
        /// <summary>
        /// Loads ICSharpCode.SharpZipLib.dll from beside the executing assembly on first use,
        /// through a reflected Assembly.LoadFrom. A failed load throws to the caller and leaves the
        /// field null, so the next access tries again.
        /// </summary>
        public static Assembly ZipAssembly
        {
            get
            {
                if (_zipAssembly == null)
                {

                    string sLocalDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    sLocalDir = Path.Combine(sLocalDir, "ICSharpCode.SharpZipLib.dll");
                    System.Reflection.MethodInfo mi = typeof(System.Reflection.Assembly).GetMethod("LoadFrom", new Type[1] { typeof(System.String) });

                    if (mi != null)
                    {
                        _zipAssembly = (Assembly)mi.Invoke(null, new object[1] { sLocalDir });
                    }
                }
                return _zipAssembly;
            }
        }
        /// <summary>
        /// Same as the overload below, without a date in the zip file name.
        /// </summary>
        public static bool ZipLogFile(String logFileName)
        {
            return ZipLogFile(logFileName, false);
        }

        /// <summary>
        /// Returns true once the zip output type is found and the calls succeed, and false when
        /// that type is missing or any step throws.
        /// </summary>
        public static bool ZipLogFile(String logFileName, bool addDateToZipFileName)
        {
            lock (_lockObject)
            {
                System.IO.FileStream zipStream = null;
                try
                {
                    // Example: app.log.txt becomes app.log.zip, or app.log.20240131.zip when the
                    // date is added. Only the extension is replaced, so app.log becomes app.zip and
                    // the log itself is never overwritten.
                    String zipFileName = Path.ChangeExtension(logFileName, ".zip");
                    if (addDateToZipFileName)
                    {
                        zipFileName = zipFileName.Replace(".zip", "." + System.DateTime.Now.ToString("yyyyMMdd") + ".zip");
                    }

                    // GetType with throwOnError false returns null for a missing type instead of
                    // throwing.
                    Type zipFileType = ZipFunctions.ZipAssembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipOutputStream", false);
                    Type zipEntryType = ZipFunctions.ZipAssembly.GetType("ICSharpCode.SharpZipLib.Zip.ZipEntry", false);
                    if (zipFileType != null)
                    {
                        System.Reflection.ConstructorInfo zciFileType = zipFileType.GetConstructor(new System.Type[1] { typeof(System.IO.Stream) });
                        // File.Create overwrites an existing zip of the same name. The stream is
                        // disposed in finally, also when an exception follows.
                        object zipFile = zciFileType.Invoke(new object[1] { zipStream = System.IO.File.Create(zipFileName) });
                        System.Reflection.MethodInfo miPutNextEntry = zipFile.GetType().GetMethod("PutNextEntry", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                        if (miPutNextEntry != null)
                        {
                            // Compression level 9 (best) is set before any entry exists; any
                            // exception, including a missing DLL, makes the method return false.
                            zipFile.GetType().GetMethod("SetLevel", BindingFlags.Instance | BindingFlags.Public).Invoke(zipFile, new object[1] { 9 });

                            ConstructorInfo zciEntryType = zipEntryType.GetConstructor(new Type[1] { typeof(System.String) });
                            // The entry is named with the file name only, so the zip holds no
                            // folder path; the entry date is the log's creation time.
                            Object zipEntry = zciEntryType.Invoke(new object[1] { System.IO.Path.GetFileName(logFileName) });
                            PropertyInfo pi = zipEntryType.GetProperty("DateTime", BindingFlags.Instance | BindingFlags.Public);
                            pi.SetValue(zipEntry, System.IO.File.GetCreationTime(logFileName), null);

                            using (System.IO.FileStream fs = System.IO.File.OpenRead(logFileName))
                            {
                                // The whole log is read into memory at once, and its length is
                                // also set as the entry Size.
                                byte[] buffer = new byte[fs.Length];
                                fs.Read(buffer, 0, buffer.Length);
                                pi = zipEntryType.GetProperty("Size", BindingFlags.Instance | BindingFlags.Public);
                                pi.SetValue(zipEntry, fs.Length, null);
                                fs.Close();

                                miPutNextEntry = zipFile.GetType().GetMethod("PutNextEntry", BindingFlags.Instance | BindingFlags.Public);
                                miPutNextEntry.Invoke(zipFile, new object[1] { zipEntry });

                                miPutNextEntry = zipFile.GetType().GetMethod("Write", BindingFlags.Instance | BindingFlags.Public);
                                miPutNextEntry.Invoke(zipFile, new object[3] { buffer, 0, buffer.Length });
                            }
                            // Finish completes the archive and Close then closes the zip stream;
                            // the underlying file stream is disposed again in finally.
                            miPutNextEntry = zipFile.GetType().GetMethod("Finish", BindingFlags.Instance | BindingFlags.Public);
                            miPutNextEntry.Invoke(zipFile, new object[] { });

                            miPutNextEntry = zipFile.GetType().GetMethod("Close", BindingFlags.Instance | BindingFlags.Public);
                            miPutNextEntry.Invoke(zipFile, new object[] { });
                        }
                        return true;
                    }
                    return false;
                }
                catch (System.Exception) { return false; }
                finally { if (zipStream != null) zipStream.Dispose(); }
            }
        }
    }
}
