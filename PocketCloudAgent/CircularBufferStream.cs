/*
 * Provides an in-memory Stream through which one thread writes bytes and another reads them,
 * backed by a fixed ring array. Every offset change happens under the critsec lock, while the
 * waiting happens outside it. Read blocks on dataAvailableEvent, which Write sets after each copy.
 * Write waits on spaceAvailableEvent, which Read sets after each consumption. Seeking, length and
 * position are unsupported. Dispose or Close clears both capability flags and sets both events, so
 * a blocked reader returns 0 and a blocked writer returns without copying.
 */
using System;
using System.IO;
using System.Threading;

namespace PocketCloudAgent
{
    /// <summary>
    /// Fixed-capacity ring buffer stream between one writer and one reader. Read blocks until the
    /// full count is available, and Write blocks until there is room. When startOffset equals
    /// endOffset the buffer is empty, so the array has one byte more than the capacity and a
    /// write never fills it completely.
    /// </summary>
    class CircularBufferStream : Stream
    {
        byte[] dataBuffer;
        int dataBufferLength;
        /// <summary>
        /// startOffset is the index of the next byte to read and endOffset the index where the next
        /// write goes; both wrap to 0 at the array end and are read and changed only inside
        /// critsec.
        /// </summary>
        int startOffset;
        int endOffset;

        /// <summary>
        /// Cleared by Dispose; the read and write loops check them after each wake-up.
        /// </summary>
        bool canRead;
        bool canWrite;

        public override bool CanRead
        {
            get 
            {
                return this.canRead;
            }
        }
        public override bool CanSeek 
        {
            get 
            {
                return false;
            }
        }
        public override bool CanWrite 
        {
            get 
            {
                return this.canWrite;
            }
        }
        public override long Length 
        {
            get 
            {
                throw new NotSupportedException();
            }
        }
        public override long Position 
        {
            get 
            {
                throw new NotSupportedException();
            }
            set 
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// critsec guards the offsets; the two AutoResetEvents start unsignalled, and each Set
        /// releases one waiter.
        /// </summary>
        private object critsec = new object();
        private System.Threading.AutoResetEvent dataAvailableEvent = new System.Threading.AutoResetEvent(false);
        private System.Threading.AutoResetEvent spaceAvailableEvent = new System.Threading.AutoResetEvent(false);

        /// <summary>
        /// Example: capacity 4 gives a 5-byte array, so at most 4 bytes can be held at once.
        /// </summary>
        public CircularBufferStream(int capacity)
        {
            this.dataBufferLength = capacity + 1;
            this.dataBuffer = new byte[this.dataBufferLength];
            this.canRead = true;
            this.canWrite = true;
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }
        /// <summary>
        /// Nothing is held outside the ring: unread data stays for the reader.
        /// </summary>
        public override void Flush()
        {
        }
        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }
        
        /// <summary>
        /// Returns exactly count bytes or 0. It waits until GetAvailableData reports at least count
        /// and never returns a partial read. It returns 0 if disposed while waiting or if any
        /// exception is thrown.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int availableBytes;
            try
            {
                availableBytes = 0;
                lock (critsec)
                {
                    availableBytes = GetAvailableData();
                }
                // The count is rechecked after each wake-up because one Set may come from a write
                // smaller than what is still needed.
                while (availableBytes < count)
                {
                    dataAvailableEvent.WaitOne();
                    // Disposal sets dataAvailableEvent to wake a blocked reader, which then returns 0.
                    if (!this.canRead)              
                        return 0;

                    lock (critsec)
                    {
                        availableBytes = GetAvailableData();
                    }                    
                    
                }

                lock (critsec)
                {
                    // Equal offsets cannot reach here with count above 0, so this test only
                    // separates contiguous data (start before end) from data that wraps past the
                    // array end.
                    if (this.startOffset < this.endOffset)
                    {
                        Array.Copy(dataBuffer, startOffset, buffer, offset, count);
                        this.startOffset = this.startOffset + count;
                    }
                    else
                    {
                        // Wrap example: array length 5, startOffset 3, endOffset 1 holds 3 bytes;
                        // reading 3 copies indices 3 and 4, then index 0, leaving startOffset 1
                        // equal to endOffset, so the buffer is empty.
                        if (count > (this.dataBufferLength - this.startOffset))
                        {
                            int lastBlockBytes = this.dataBufferLength - this.startOffset;
                            Array.Copy(dataBuffer, startOffset, buffer, offset, lastBlockBytes);

                            this.startOffset = 0;
                            Array.Copy(dataBuffer, startOffset, buffer, offset + lastBlockBytes, count - lastBlockBytes);
                            this.startOffset = count - lastBlockBytes;
                        }
                        else
                        {
                            Array.Copy(dataBuffer, startOffset, buffer, offset, count);
                            this.startOffset = this.startOffset + count;
                        }
                    }
                }
                // Set after the lock is released, waking a writer that is waiting for room.
                spaceAvailableEvent.Set();
                return count;     
            }
            catch (Exception)
            {
                
            }
            return 0;         
        }
        
        /// <summary>
        /// Copies all count bytes or none. It waits until more than count bytes are free, then
        /// writes in one or two pieces, and returns silently if the stream was disposed.
        /// </summary>
        public override void Write(byte[] buffer, int offset, int count)
        {
            int remainingSpace = 0;
            lock (critsec)
            {
                remainingSpace = GetRemainingSpace();
            }

            // Polls every 500 ms as well as on spaceAvailableEvent, so the writer rechecks free
            // space even if a wake-up signal is missed. A write that would leave no byte free
            // waits, so that equal offsets always mean empty; disposal ends the wait.
            while (remainingSpace <= count && this.canWrite)
            {
                // Reset drops a signal left from an earlier Read before the next wait.
                spaceAvailableEvent.Reset();
                spaceAvailableEvent.WaitOne(500, false);

                lock (critsec)
                {
                    remainingSpace = GetRemainingSpace();
                }
            }

            if (!this.canWrite)
                return;

            lock (critsec)
            {
                // GetMaximumChunkSize gives the contiguous room from endOffset; a larger write is
                // split at the array end.
                int maxBytes = GetMaximumChunkSize();
                if (maxBytes >= count)
                {
                    Array.Copy(buffer, offset, dataBuffer, endOffset, count);
                    endOffset = this.endOffset + count;
                }
                else
                {
                    // Copy the maximum available space
                    Array.Copy(buffer, offset, dataBuffer, endOffset, maxBytes);
                    // Wrap example: array length 5, startOffset 3, endOffset 4, writing 3:
                    // maxBytes is 1, so one byte goes to index 4 and two go to indices 0 and 1,
                    // leaving endOffset 2.
                    this.endOffset = 0;
                    Array.Copy(buffer, offset + maxBytes, this.dataBuffer, endOffset, count - maxBytes);
                    endOffset = count - maxBytes;
                }
            }

            this.dataAvailableEvent.Set();
        }

        /// <summary>
        /// Hides Stream.Dispose rather than overriding it, so a call through a Stream reference
        /// reaches Stream.Dispose, which calls the overridden Close; both paths end in
        /// Dispose(true).
        /// </summary>
        public new void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Only the flags and events change; the array and offsets remain, so a Read that needs no
        /// wait can still take data already in the ring.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            this.canRead = false;
            this.canWrite = false;

            this.dataAvailableEvent.Set();
            this.spaceAvailableEvent.Set();
        }

        public override void Close()
        {
            Dispose(true);
        }

        /// <summary>
        /// Counts free bytes including the spare slot. Example: array length 5, startOffset 1,
        /// endOffset 4 gives 5 - 3 = 2, and Write accepts only counts below that, here 1.
        /// </summary>
        private int GetRemainingSpace()
        {
            // This means we are not storing any data
            if (startOffset == endOffset)
                return dataBufferLength;
            else if (startOffset < endOffset)
                return dataBufferLength - (endOffset - startOffset);
            else
                return (startOffset - endOffset);
        }

        /// <summary>
        /// Example: array length 5, startOffset 4, endOffset 2 gives 5 - 2 = 3 bytes, at indices 4,
        /// 0 and 1.
        /// </summary>
        private int GetAvailableData()
        {
            // We dont have any data available
            if (startOffset == endOffset)
                return 0;
            else if (startOffset < endOffset)
                return (endOffset - startOffset);
            else
                return dataBufferLength - (startOffset - endOffset);
        }

        /// <summary>
        /// Gives the room from endOffset up to the array end when the data does not wrap, or up to
        /// startOffset when it does; Write uses it to decide where to split.
        /// </summary>
        private int GetMaximumChunkSize()
        {
            if (startOffset <= endOffset)
                return dataBufferLength - endOffset;
            else
                return (startOffset - endOffset);
        }
    }
}
