/*
 * Checks the layout StreamString writes into a memory-mapped view: a two-byte count of text bytes,
 * then the text as UTF-16. It reads the text back both directly and through BeginRead, and
 * ClearStream marks the view as holding no data again.
 */
using System;
using System.IO.MemoryMappedFiles;
using System.Threading;
using Xunit;

namespace ProcessCommunication.Tests
{
    public class StreamStringTests
    {
        [Fact]
        public void WritesByteCountThenUtf16AndReadsItBack()
        {
            // A new 64-byte map under a unique name starts zeroed, so it holds no data.
            using (var map = MemoryMappedFile.CreateOrOpen("test_" + Guid.NewGuid().ToString("N"), 64))
            using (var view = map.CreateViewStream())
            {
                var stream = new StreamString(view);
                Assert.False(stream.DoesStreamContainData());
                // "hi" takes 4 bytes of UTF-16 plus the 2-byte count, which returns 6.
                Assert.Equal(6, stream.WriteString("hi"));

                var bytes = new byte[6];
                view.Position = 0;
                view.Read(bytes, 0, 6);
                // Bytes 0 and 4 give the count 4, high byte first. Then 'h' (0x68) and 'i' (0x69)
                // each follow with the low byte first.
                Assert.Equal(new byte[] { 0, 4, 0x68, 0, 0x69, 0 }, bytes);

                Assert.True(stream.DoesStreamContainData());
                Assert.Equal("hi", stream.ReadString());
                string read = null;
                var done = new ManualResetEvent(false);
                // The view is rewound so BeginRead finds the count at offset zero.
                view.Position = 0;
                stream.BeginRead(text => { read = text; done.Set(); });
                // The callback signals the event, and the test waits up to five seconds for it.
                Assert.True(done.WaitOne(5000));
                Assert.Equal("hi", read);

                stream.ClearStream();
                Assert.False(stream.DoesStreamContainData());
            }
        }
    }
}
