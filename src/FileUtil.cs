/*
 * Builds and compares file listings used for updating. GetAllFileList walks a directory through
 * RecursiveFile into a "file" table holding relative name, full path, type, MD5 from MyMd5, first
 * directory, flag and version. The table can be cached as UpdateFileList.xml in the application
 * base directory. GetDiffFileList and the fonts and system32 variants mark as deleted the server
 * rows that already match the client table or this machine's Windows folders, so the remaining
 * rows are what is still needed. ReadFile and WriteFile move file bytes, optionally packed into a
 * one-entry zip through a temp file, with filelen restoring the original length on write. Other
 * helpers read XML config files from the base directory and order dotted version strings.
 */
using System;
using System.Data;
using System.IO;
using System.Diagnostics;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace Dorvitec.CommonUtil
{
    public class FileUtil
    {
        /// <summary>
        /// Folder under the base directory that holds temporary zip files; RecursiveFile skips
        /// anything inside a top-level folder with this name, ignoring case.
        /// </summary>
        public const string TempDir = "temp";
        /// <summary>
        /// Top-level folders whose contents are stored relative to the folder and tagged in
        /// firstdir; RecursiveFile matches them ignoring case, but the diff methods select on these
        /// exact lowercase values.
        /// </summary>
        public const string System32 = "system32";
        public const string Fonts = "fonts";

        /// <summary>
        /// With useConfig and an existing cache, the cache's first table is returned as written,
        /// without scanning; an unreadable cache is deleted and a scan runs instead. With useConfig
        /// the scanned result is written back as the new cache.
        /// </summary>
        public static DataTable GetAllFileList(string dir, bool useConfig)
        {
            string configXml = AppDomain.CurrentDomain.BaseDirectory + "\\UpdateFileList.xml";
            DataSet ds = new DataSet();
            if (useConfig && File.Exists(configXml))
            {
                try
                {
                    ds.ReadXml(configXml);
                    return ds.Tables[0];
                }
                catch
                {
                    File.Delete(configXml);
                    // A fresh DataSet makes sure Tables[0] returned below is the scanned table,
                    // not one a failed ReadXml left behind.
                    ds = new DataSet();
                }
            }

            DataTable dt = new DataTable("file");
            dt.Columns.Add("name");                      //文件名，完整路径的相对路径
            dt.Columns.Add("fullname");                  //完整路径
            dt.Columns.Add("type", typeof(int));         //文件或目录，0-文件，1目录
            dt.Columns.Add("md5");                       //文件的md5，目录的md5为空
            dt.Columns.Add("firstdir");                  //特殊目录，如win文件夹下的fonts文件夹
            dt.Columns.Add("fileflag", typeof(int));     //文件属性，0-一般文件，1-重要文件
            dt.Columns.Add("version");                   //版本号
            // dir.Length lets RecursiveFile cut the root path and one separator from each full
            // path, so dir must not end with a separator or each name loses its first character.
            RecursiveFile(dt, dir.Length, dir);
            ds.Tables.Add(dt);
            if (useConfig)
            {
                ds.WriteXml(configXml);
            }
            return ds.Tables[0];
        }

        /// <summary>
        /// Marks as deleted each server row whose name, type and md5 equal a client row's and whose
        /// firstdir is empty; fonts and system32 rows are left to the methods below. The same
        /// dtServer instance is returned, and its Rows still contain the Deleted rows until
        /// AcceptChanges. Example: client row a.dll/0/abc removes server row a.dll/0/abc but keeps
        /// a.dll/0/abd.
        /// </summary>
        public static DataTable GetDiffFileList(DataTable dtServer, DataTable dtClient)
        {
            string selectRow = "name='{0}' AND type='{1}' AND md5='{2}' AND firstdir=''";
            DataRow[] drList;
            foreach (DataRow dr in dtClient.Rows)
            {
                // Single quotes are doubled so names containing an apostrophe stay inside the
                // filter's string literals.
                drList = dtServer.Select(string.Format(selectRow, dr["name"].ToString().Replace("'", "''"), dr["type"], dr["md5"].ToString().Replace("'", "''")));
                foreach (DataRow drDel in drList)
                {
                    drDel.Delete();
                }
            }
            return dtServer;
        }

        /// <summary>
        /// Deletes fonts rows already satisfied under %windir%\fonts: a folder row goes if the
        /// folder exists, and a file row goes if the file exists with the same MD5. The rows that
        /// remain are missing or differ on this machine.
        /// </summary>
        public static DataTable GetDiffFontsFileList(DataTable dtServer)
        {
            DataRow[] drList = dtServer.Select(string.Format("firstdir='{0}'", FileUtil.Fonts));
            string dir = System.Environment.GetEnvironmentVariable("windir") + "\\fonts";
            string fullname;
            int type;
            foreach (DataRow dr in drList)
            {
                fullname = string.Format("{0}\\{1}", dir, dr["name"]);
                type = 0;
                // A type that does not parse stays 0, so the row is checked as a file.
                int.TryParse(dr["type"].ToString(), out type);
                if (type == 1)
                {
                    if (Directory.Exists(fullname))
                    {
                        dr.Delete();
                    }
                }
                else
                {
                    if (File.Exists(fullname) && dr["md5"].Equals(MyMd5.MD5File(fullname)))
                    {
                        dr.Delete();
                    }
                }
            }
            return dtServer;
        }

        /// <summary>
        /// Same check as the fonts variant, against Environment.SystemDirectory for rows tagged
        /// system32.
        /// </summary>
        public static DataTable GetDiffSystem32FileList(DataTable dtServer)
        {
            DataRow[] drList = dtServer.Select(string.Format("firstdir='{0}'", FileUtil.System32));
            string dir = System.Environment.SystemDirectory;
            string fullname;
            int type;
            foreach (DataRow dr in drList)
            {
                fullname = string.Format("{0}\\{1}", dir, dr["name"]);
                type = 0;
                int.TryParse(dr["type"].ToString(), out type);
                if (type == 1)
                {
                    if (Directory.Exists(fullname))
                    {
                        dr.Delete();
                    }
                }
                else
                {
                    if (File.Exists(fullname) && dr["md5"].Equals(MyMd5.MD5File(fullname)))
                    {
                        dr.Delete();
                    }
                }
            }
            return dtServer;
        }
        #region IO读取处理
        /// <summary>
        /// The whole file goes into one array sized from the stream length, which is also reported
        /// through filelen; SafeRead throws if fewer bytes arrive.
        /// </summary>
        public static byte[] ReadFile(string filename, ref long filelen)
        {
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read);
            filelen = fs.Length;
            byte[] data = new byte[fs.Length];
            SafeRead(fs, data);
            fs.Close();
            return data;
        }

        /// <summary>
        /// 读取文件,支持压缩
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="isZip"></param>
        /// <param name="filelen"></param>
        /// <returns></returns>
        public static byte[] ReadFile(string filename, bool isZip, ref long filelen)
        {
            // castfile starts equal to filename so the finally block deletes nothing unless a
            // temporary zip was made.
            string castfile = filename;
            try
            {
                // A missing file returns null and leaves filelen unchanged.
                if (!File.Exists(castfile))
                {
                    return null;
                }

                FileInfo fileinfo = new FileInfo(filename);
                // filelen is the original file's length even when zipped bytes are returned, so
                // WriteFile can trim the unpacked output to it.
                filelen = fileinfo.Length;
                long templen = 0;
                // Files under 2048 bytes, or any file when isZip is false, are returned raw; for
                // example a 1000-byte file with isZip true comes back as its 1000 original bytes.
                if (!isZip || fileinfo.Length < 2048)
                {
                    return ReadFile(filename, ref templen);
                }

                string dir = AppDomain.CurrentDomain.BaseDirectory + "\\" + FileUtil.TempDir;
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // A GUID name gives each call its own temp file.
                castfile = dir + "\\" + System.Guid.NewGuid();
                FileStream file = File.Create(castfile);

                byte[] buffer = new byte[2048];
                // Disposing the zip stream finishes the archive before it is read back below.
                using (ZipOutputStream zipstream = new ZipOutputStream(file))
                {
                    zipstream.SetLevel(9);
                    // WriteFile extracts only the first entry and never looks at its name.
                    ZipEntry entry = new ZipEntry("payload");
                    zipstream.PutNextEntry(entry);
                    using (FileStream fs = File.OpenRead(filename))
                    {
                        StreamUtils.Copy(fs, zipstream, buffer);
                    }
                }
                return ReadFile(castfile, ref templen);
            }
            finally
            {
                // Cleanup errors are swallowed so they cannot replace the method's result or
                // exception.
                try
                {
                    if (castfile != filename && File.Exists(castfile))
                    {
                        File.Delete(castfile);
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 写文件，支持解压缩
        /// </summary>
        /// <param name="filename"></param>
        /// <param name="data"></param>
        /// <param name="isZip"></param>
        /// <param name="filelen"></param>
        public static void WriteFile(string filename, byte[] data, bool isZip, long filelen)
        {
            // Data is unzipped only when isZip is true, it is longer than ten bytes and it begins
            // with exactly these ten bytes; anything else, including small files ReadFile sent
            // raw, is written to filename unchanged.
            if (!isZip || data.Length <= 10 || data[0] != 0x50 || data[1] != 0x4B || data[2] != 0x03 || data[3] != 0x04 ||
                data[4] != 0x2D || data[5] != 0x00 || data[6] != 0x00 || data[7] != 0x00 || data[8] != 0x8 || data[9] != 0x00)
            {
                FileStream fs = new FileStream(filename, FileMode.Create, FileAccess.Write);
                fs.Write(data, 0, data.Length);
                fs.Flush();
                fs.Close();
            }
            else
            {
                string castfile = filename;
                string dir = AppDomain.CurrentDomain.BaseDirectory + "\\" + FileUtil.TempDir;
                try
                {
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    // The received bytes are written to a GUID-named temp file so ZipInputStream
                    // can read them from disk.
                    castfile = dir + "\\" + System.Guid.NewGuid();
                    FileStream fSource = new FileStream(castfile, FileMode.Create, FileAccess.Write);
                    fSource.Write(data, 0, data.Length);
                    fSource.Flush();
                    fSource.Close();

                    using (ZipInputStream zipinput = new ZipInputStream(File.OpenRead(castfile)))
                    {
                        FileStream target = new FileStream(filename, FileMode.Create, FileAccess.Write);
                        // Only the first entry is extracted; with no entry, filename has already
                        // been created and stays empty.
                        ZipEntry theEntry = zipinput.GetNextEntry();
                        if (theEntry != null)
                        {
                            int size = 2048;
                            while (true)
                            {
                                byte[] ifdata = new byte[2048];
                                size = zipinput.Read(ifdata, 0, ifdata.Length);
                                if (size > 0)
                                {
                                    target.Write(ifdata, 0, size);
                                    ifdata = null;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            target.Flush();
                            // The output is cut or padded to filelen, so callers must pass the
                            // original length ReadFile reported.
                            target.SetLength(filelen);
                            target.Close();
                        }
                    }
                }
                finally
                {
                    try
                    {
                        if (castfile != filename && File.Exists(castfile))
                        {
                            File.Delete(castfile);
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }
        #endregion

        #region 配置相关API
        /// <summary>
        /// UpdateConfig.xml is re-read on every call; the first row with a matching id gives the
        /// dir, and no match gives an empty string.
        /// </summary>
        public static string GetDir(int id)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\UpdateConfig.xml");
            DataRow[] drList = ds.Tables[0].Select(string.Format("id='{0}'",id));
            if (drList.Length >= 1)
            {
                return drList[0]["dir"].ToString();
            }
            return "";
        }

        /// <summary>
        /// Rows of AutoExecConfig.xml with a matching id are copied into a clone of the first
        /// table's schema and returned alone in a new DataSet; no match gives an empty table with
        /// the same columns.
        /// </summary>
        public static DataSet GetAutoExecFileList(int id)
        {
            DataSet ds = new DataSet();
            ds.ReadXml(AppDomain.CurrentDomain.BaseDirectory + "\\AutoExecConfig.xml");
            DataRow[] drList = ds.Tables[0].Select(string.Format("id='{0}'", id));
            DataTable dtClone = ds.Tables[0].Clone();
            foreach (DataRow dr in drList)
            {
                dtClone.Rows.Add(dr.ItemArray);
            }
            DataSet dsResult = new DataSet();
            dsResult.Tables.Add(dtClone);
            return dsResult;
        }
        #endregion

        /// <summary>
        /// Depth first, a folder's row is added before the rows of its contents, and every entry
        /// except those under temp gets a row.
        /// </summary>
        private static void RecursiveFile(DataTable dt, int dirLen, string dir)
        {
            DirectoryInfo di = new DirectoryInfo(dir);
            foreach (FileSystemInfo efsi in di.GetFileSystemInfos())
            {
                // Example with dir C:\app: C:\app\fonts\a.ttf gives filename fonts\a.ttf and
                // firstDir fonts, stored as name a.ttf. The folder C:\app\fonts itself has no
                // separator, so it is stored as name fonts with an empty firstdir.
                string filename = efsi.FullName.Substring(dirLen + 1);
                int index = filename.IndexOf(Path.DirectorySeparatorChar);
                string firstDir = (index <= -1 ? "" : filename.Substring(0, index));
                // The top-level temp folder's own row has an empty firstDir and is still listed;
                // only entries inside it are skipped and not descended into.
                if (firstDir.Equals(FileUtil.TempDir, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                DataRow dr = dt.NewRow();
                if (!string.IsNullOrEmpty(firstDir) && (firstDir.Equals(FileUtil.System32, StringComparison.OrdinalIgnoreCase) || firstDir.Equals(FileUtil.Fonts, StringComparison.OrdinalIgnoreCase)))
                {
                    dr["name"] = filename.Substring(index + 1);
                    dr["firstdir"] = firstDir;
                }
                else
                {
                    dr["name"] = filename;
                    dr["firstdir"] = "";
                }
                // Only .dll and .ocx files are flagged as 1.
                if (efsi.Extension.Equals(".dll", StringComparison.OrdinalIgnoreCase) ||
                    efsi.Extension.Equals(".ocx", StringComparison.OrdinalIgnoreCase))
                {
                    dr["fileflag"] = 1;
                }
                else
                {
                    dr["fileflag"] = 0;
                }
                dr["fullname"] = efsi.FullName;
                dr["type"] = ((efsi.Attributes & FileAttributes.Directory) != 0 ? 1 : 0);
                // Directories get an empty md5 and no version; files get their hash and their file
                // version, or an empty string when there is none.
                dt.Rows.Add(dr);
                if (dr["type"].Equals(1))
                {
                    dr["md5"] = "";
                    // The root's dirLen is passed down so nested names stay relative to the
                    // original directory.
                    RecursiveFile(dt, dirLen, efsi.FullName);
                }
                else
                {
                    dr["md5"] = MyMd5.MD5File(efsi.FullName);
                    FileVersionInfo fv = FileVersionInfo.GetVersionInfo(efsi.FullName);
                    dr["version"] = (fv.FileVersion == null ? "" : fv.FileVersion);
                }
            }
        }

        private static void SafeRead(System.IO.Stream stream, byte[] data)
        {
            int startPos = 0;
            int toRead = data.Length;

            // We might get fewer bytes than we ask for, so we need to do it repeatedly.
            while (toRead > 0)
            {
                // A read of zero bytes before the buffer is full throws EndOfStreamException
                // instead of returning a partly filled array.
                int haveRead = stream.Read(data, startPos, toRead);
                if (haveRead <= 0)
                {
                    throw new EndOfStreamException("文件读取到" + haveRead.ToString() + "失败！");
                }
                toRead -= haveRead;
                startPos += haveRead;
            }
        }

        /// <summary>
        /// 比较版本号
        /// </summary>
        /// <param name="ver1">版本号1</param>
        /// <param name="ver2">版本号2</param>
        /// <returns>0-相等，大于0-版本号1大，小于0-版本号2大</returns>
        public static int CompareVersion(string ver1, string ver2)
        {
            // Parts are compared as integers up to the shorter length, and a part that does not
            // parse counts as 0; for example 1.10 against 1.9 gives 10 > 9, so 1.
            string[] vlist1 = ver1.Split('.');
            string[] vlist2 = ver2.Split('.');
            bool gt1 = vlist1.Length >= vlist2.Length;
            int len = (gt1 ? vlist2.Length : vlist1.Length);
            int v1;
            int v2;
            for (int i = 0; i < len; i++)
            {
                v1 = 0;
                int.TryParse(vlist1[i], out v1);
                v2 = 0;
                int.TryParse(vlist2[i], out v2);
                if (v1 > v2)
                {
                    return 1;
                }
                else if (v1 < v2)
                {
                    return -1;
                }
            }
            // When all shared parts match, the version with more parts is greater even if the
            // extras are zero: 1.0.0 against 1.0 returns 1.
            if (vlist2.Length == vlist1.Length)
            {
                return 0;
            }
            else if (gt1)
            {
                return 1;
            }
            else
            {
                return -1;
            }
        }
    }
}
