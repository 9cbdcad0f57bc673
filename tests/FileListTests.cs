/*
 * Tests how FileUtil lists a directory into a DataTable and diffs two such tables. Each test
 * builds its tree under a fresh temp folder with MakeDir, lists it with GetAllFileList and checks
 * rows by their name column. Files under fonts and system32 are diffed against the windir fonts
 * folder and the system directory.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using Dorvitec.CommonUtil;
using Xunit;

namespace Dorvitec.CommonUtil.Tests
{
    public class FileListTests
    {
        /// <summary>
        /// Takes path and content pairs, where a null content makes the path a directory. Parent
        /// folders are created first, so nested paths work, and an odd count of arguments throws.
        /// </summary>
        internal static string MakeDir(params string[] files)
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            for (int i = 0; i < files.Length; i += 2)
            {
                string path = Path.Combine(dir, files[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (files[i + 1] != null)
                {
                    File.WriteAllText(path, files[i + 1]);
                }
                else
                {
                    Directory.CreateDirectory(path);
                }
            }
            return dir;
        }

        private static string[] Names(DataTable dt)
        {
            // Deleted rows, which diff tables can hold, are left out, and names are sorted so
            // listing order doesn't matter.
            return dt.Rows.Cast<DataRow>().Where(r => r.RowState != DataRowState.Deleted)
                .Select(r => r["name"].ToString()).OrderBy(n => n).ToArray();
        }

        private static DataRow Row(DataTable dt, string name)
        {
            return dt.Rows.Cast<DataRow>().Single(r => r["name"].ToString() == name);
        }

        [Fact]
        public void ListsFolderWithSpecialFolders()
        {
            string dir = MakeDir("a.txt", "abc", "b.dll", "x", "sub/s.txt", "s", "fonts/x.ttf", "f",
                "system32/y.txt", "y", "temp/t.txt", "t");
            DataTable dt = FileUtil.GetAllFileList(dir, false);

            // fonts, system32 and temp appear as folders, but only fonts and system32 show their
            // files, by bare name, while sub/s.txt keeps its relative path.
            Assert.Equal(new[] { "a.txt", "b.dll", "fonts", "sub", Path.Combine("sub", "s.txt"), "system32", "temp", "x.ttf", "y.txt" }, Names(dt));
            DataRow a = Row(dt, "a.txt");
            Assert.Equal(Path.Combine(dir, "a.txt"), a["fullname"]);
            // Type 0 marks a file, and type 1 a folder, whose md5 stays empty.
            Assert.Equal(0, a["type"]);
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", a["md5"]);
            Assert.Equal("", a["firstdir"]);
            Assert.Equal(0, a["fileflag"]);
            Assert.Equal("", a["version"]);
            Assert.Equal(1, Row(dt, "b.dll")["fileflag"]);
            Assert.Equal(1, Row(dt, "sub")["type"]);
            Assert.Equal("", Row(dt, "sub")["md5"]);
            Assert.Equal("", Row(dt, Path.Combine("sub", "s.txt"))["firstdir"]);
            // firstdir names the special folder a file came from and stays empty for ordinary
            // subfolders.
            Assert.Equal("fonts", Row(dt, "x.ttf")["firstdir"]);
            Assert.Equal("system32", Row(dt, "y.txt")["firstdir"]);
        }

        [Fact]
        public void SavedListIsUsedAndDamagedOneMadeAnew()
        {
            // With true the list is saved to and read back from this file, which the finally block
            // deletes so other tests start without it.
            string configXml = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UpdateFileList.xml");
            string dir = MakeDir("a.txt", "a");
            try
            {
                Assert.Single(FileUtil.GetAllFileList(dir, true).Rows);
                Assert.True(File.Exists(configXml));
                File.WriteAllText(Path.Combine(dir, "b.txt"), "b");
                // b.txt is missing because the saved list is used as is.
                Assert.Single(FileUtil.GetAllFileList(dir, true).Rows);
                File.WriteAllText(configXml, "<damaged");
                // An unreadable saved list is rebuilt from disk and written again.
                Assert.Equal(2, FileUtil.GetAllFileList(dir, true).Rows.Count);
                Assert.Contains("b.txt", File.ReadAllText(configXml));
            }
            finally
            {
                File.Delete(configXml);
            }
        }

        [Fact]
        public void DiffKeepsWhatClientLacks()
        {
            DataTable server = FileUtil.GetAllFileList(MakeDir("same.txt", "abc", "changed.txt", "new", "only.txt", "o", "fonts/f.ttf", "f"), false);
            DataTable client = FileUtil.GetAllFileList(MakeDir("same.txt", "abc", "changed.txt", "old", "fonts/f.ttf", "f"), false);

            // same.txt and the fonts folder row drop out as identical, but f.ttf stays though
            // equal on both sides.
            Assert.Equal(new[] { "changed.txt", "f.ttf", "only.txt" }, Names(FileUtil.GetDiffFileList(server, client)));
        }

        [Fact]
        public void FontsDiffAgainstWindirFonts()
        {
            string windir = MakeDir("fonts/same.ttf", "abc", "fonts/other.ttf", "zzz", "fonts/d", null);
            DataTable server = FileUtil.GetAllFileList(MakeDir("fonts/same.ttf", "abc", "fonts/other.ttf", "yyy", "fonts/missing.ttf", "m", "fonts/d", null), false);
            string old = Environment.GetEnvironmentVariable("windir");
            // GetDiffFontsFileList reads windir when called, so it is pointed at the temp tree,
            // then restored.
            Environment.SetEnvironmentVariable("windir", windir);
            try
            {
                // same.ttf and folder d exist in windir fonts and drop out, while changed
                // other.ttf, absent missing.ttf and the fonts row stay.
                Assert.Equal(new[] { "fonts", "missing.ttf", "other.ttf" }, Names(FileUtil.GetDiffFontsFileList(server)));
            }
            finally
            {
                Environment.SetEnvironmentVariable("windir", old);
            }
        }

        [Fact]
        public void System32DiffAgainstSystemDirectory()
        {
            // Needs a Unix host: the copy under system32 is compared with the real /etc/passwd, so
            // an equal copy drops out and an altered one stays as etc/passwd.
            string passwd = File.ReadAllText("/etc/passwd");
            string other = Path.Combine("etc", "passwd");
            DataTable same = FileUtil.GetAllFileList(MakeDir("system32/etc/passwd", passwd), false);
            DataTable changed = FileUtil.GetAllFileList(MakeDir("system32/etc/passwd", passwd + "x"), false);

            Assert.Equal(new[] { "system32" }, Names(FileUtil.GetDiffSystem32FileList(same)));
            Assert.Equal(new[] { other, "system32" }, Names(FileUtil.GetDiffSystem32FileList(changed)));
        }
    }
}
