/*
 * Tests FileUtil's reading and writing with optional packing, its version comparison and its
 * lookups of folder names and auto-run file lists by number.
 */
using System;
using System.IO;
using System.Linq;
using Dorvitec.CommonUtil;
using Xunit;

namespace Dorvitec.CommonUtil.Tests
{
    public class FileUtilTests
    {
        [Fact]
        public void CompressedFileComesBackByteForByte()
        {
            // Two thousand comma-joined numbers give text repetitive enough that packing changes
            // it.
            string dir = FileListTests.MakeDir("a.bin", string.Join(",", Enumerable.Range(0, 2000)));
            byte[] content = File.ReadAllBytes(Path.Combine(dir, "a.bin"));

            long len = 0;
            byte[] data = FileUtil.ReadFile(Path.Combine(dir, "a.bin"), true, ref len);
            // len returns the unpacked length, which WriteFile needs to restore the bytes.
            Assert.Equal(content.Length, len);
            Assert.NotEqual(content, data);
            FileUtil.WriteFile(Path.Combine(dir, "b.bin"), data, true, len);
            Assert.Equal(content, File.ReadAllBytes(Path.Combine(dir, "b.bin")));
        }

        [Fact]
        public void SmallMissingAndPlainDataAreNotPacked()
        {
            string dir = FileListTests.MakeDir();
            byte[] small = new byte[] { 0x50, 0x4B, 0x03, 0x04, 1, 2, 3, 4, 5, 6, 7, 8 };
            File.WriteAllBytes(Path.Combine(dir, "s.bin"), small);

            long len = 0;
            // Twelve bytes come back unchanged with their own length, so data this small isn't
            // packed.
            Assert.Equal(small, FileUtil.ReadFile(Path.Combine(dir, "s.bin"), true, ref len));
            Assert.Equal(small.Length, len);
            // Writing data that isn't packed with the flag on stores it as is, whatever length is
            // passed.
            FileUtil.WriteFile(Path.Combine(dir, "t.bin"), small, true, 99);
            Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "t.bin")));
            Assert.Null(FileUtil.ReadFile(Path.Combine(dir, "none.bin"), true, ref len));
        }

        [Fact]
        public void ReadFileGivesBytesAndLength()
        {
            string dir = FileListTests.MakeDir("r.txt", "hello");
            long len = 0;
            // Without the flag the bytes come back as written, with their count in len.
            Assert.Equal(new byte[] { 104, 101, 108, 108, 111 }, FileUtil.ReadFile(Path.Combine(dir, "r.txt"), ref len));
            Assert.Equal(5, len);
        }

        [Fact]
        public void CompareVersionRules()
        {
            // Parts compare as numbers, so 1.10 is newer than 1.9.
            Assert.True(FileUtil.CompareVersion("1.10", "1.9") > 0);
            Assert.True(FileUtil.CompareVersion("1.9", "1.10") < 0);
            Assert.Equal(0, FileUtil.CompareVersion("2.0.1", "2.0.1"));
            // With an equal prefix the longer version wins.
            Assert.True(FileUtil.CompareVersion("1.2.1", "1.2") > 0);
            Assert.True(FileUtil.CompareVersion("1.2", "1.2.1") < 0);
            // A part that isn't a number still makes 1.x equal 1.0.
            Assert.Equal(0, FileUtil.CompareVersion("1.x", "1.0"));
        }

        [Fact]
        public void SettingsFiles()
        {
            Assert.Equal("update", FileUtil.GetDir(1));
            Assert.Equal("", FileUtil.GetDir(9));
            var ds = FileUtil.GetAutoExecFileList(1);
            Assert.Single(ds.Tables);
            Assert.Single(ds.Tables[0].Rows);
            Assert.Equal("setup.exe", ds.Tables[0].Rows[0]["name"]);
            // An unknown number still gives a table with id and name columns, just no rows.
            var none = FileUtil.GetAutoExecFileList(9).Tables[0];
            Assert.Empty(none.Rows);
            Assert.True(none.Columns.Contains("id") && none.Columns.Contains("name"));
        }
    }
}
