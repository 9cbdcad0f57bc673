/*
 * Checks that files hash to uppercase hex with MD5 and with SHA1 chosen by name, that a missing
 * file gives an empty string, and which names HashData refuses.
 */
using System;
using System.IO;
using Dorvitec.CommonUtil;
using Xunit;

namespace Dorvitec.CommonUtil.Tests
{
    public class MyMd5Tests
    {
        [Fact]
        public void HashesOfAFile()
        {
            string dir = FileListTests.MakeDir("abc.txt", "abc");
            string f = Path.Combine(dir, "abc.txt");
            Assert.Equal("900150983CD24FB0D6963F7D28E17F72", MyMd5.MD5File(f));
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", MyMd5.HashFile(f, "SHA1"));
            Assert.Equal("", MyMd5.MD5File(Path.Combine(dir, "none.txt")));
            using (MemoryStream ms = new MemoryStream(new byte[] { 1 }))
            {
                Assert.Throws<ArgumentNullException>(() => MyMd5.HashData(ms, null));
                // The lowercase name sha256 is refused too, by some exception.
                Assert.ThrowsAny<Exception>(() => MyMd5.HashData(ms, "sha256"));
            }
        }
    }
}
