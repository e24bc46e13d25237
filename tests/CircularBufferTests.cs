/*
 * Checks that CircularBuffer hands bytes back first in, first out, that Clear empties it and that
 * Get on an empty buffer throws.
 */
using System;
using Xunit;

namespace EARfit5.HardwareAbstractionLayer.Tests
{
    public class CircularBufferTests
    {
        [Fact]
        public void PutQueuesTheBytesAskedForInOrder()
        {
            var buffer = new CircularBuffer();
            // Takes two bytes starting at index 1, which are 2 and 3.
            buffer.Put(new byte[] { 1, 2, 3, 4 }, 1, 2);
            buffer.Put(9);
            Assert.Equal(3, buffer.Count);
            Assert.Equal(new byte[] { 2, 3, 9 }, new[] { buffer.Get(), buffer.Get(), buffer.Get() });
            buffer.Put(5);
            buffer.Clear();
            Assert.Equal(0, buffer.Count);
        }

        [Fact]
        public void GetOnAnEmptyBufferThrows()
        {
            Assert.Throws<InvalidOperationException>(() => new CircularBuffer().Get());
        }
    }
}
