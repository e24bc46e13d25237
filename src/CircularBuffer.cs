/*
 * A byte FIFO shared between threads, in which every member takes the same private lock, so each
 * Put, Get, Clear and Count runs whole against the others. The Queue grows as needed, and nothing
 * bounds its size or overwrites old bytes.
 */
using System.Collections.Generic;

namespace EARfit5.HardwareAbstractionLayer
{
    public class CircularBuffer
    {
        private object _locker = new object();
        private Queue<byte> _buffer = new Queue<byte>();

        public void Clear()
        {
            lock (_locker)
            {
                _buffer.Clear();
            }
        }

        /// <summary>
        /// The bytes are enqueued as one batch under a single lock.
        /// </summary>
        public void Put(byte[] data, int start, int length)
        {
            lock (_locker)
            {
                // An index outside data throws partway through the loop, and the bytes already
                // enqueued stay queued.
                for (int i = start; i < start + length; i++)
                {
                    _buffer.Enqueue(data[i]);
                }
            }
        }
        public void Put(byte data)
        {
            lock (_locker)
            {
                _buffer.Enqueue(data);
            }
        }
        /// <summary>
        /// Throws InvalidOperationException when empty, as Queue.Dequeue does.
        /// </summary>
        public byte Get()
        {
            byte result;
            lock (_locker)
            {
                result = _buffer.Dequeue();
            }
            return result;
        }

        public int Count
        {
            get
            {
                int result = 0;
                lock (_locker)
                {
                   result = _buffer.Count;
                }
                return result;
            }
        }
    }
}
