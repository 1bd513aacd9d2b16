/*
 * Keeps items in a fixed array used as a circle: head is the slot of the oldest item and count is
 * how many follow it, so item i sits at (head + i) % capacity. Every member takes the same lock,
 * so one thread may push while another reads or pops.
 */
using System;

namespace CanTest.Common
{
    /// <summary>
    /// Fixed-size receive queue shared by a receiving thread (PushBack) and the update thread
    /// (indexer, PopFront, Clear); [0] is the oldest item. When it is full, PushBack drops the
    /// oldest item.
    /// </summary>
    public class RingBuffer<T>
    {
        private readonly object sync = new object();
        private readonly T[] items;
        private int head;
        private int count;

        public RingBuffer(int capacity)
        {
            items = new T[capacity];
        }

        public bool IsEmpty
        {
            get
            {
                lock (sync)
                {
                    return count == 0;
                }
            }
        }

        public T this[int index]
        {
            get
            {
                lock (sync)
                {
                    if (index < 0 || index >= count)
                        throw new ArgumentOutOfRangeException(nameof(index));
                    // With capacity 4, head 3 and index 2, this reads items[1].
                    return items[(head + index) % items.Length];
                }
            }
        }

        public void PushBack(T item)
        {
            lock (sync)
            {
                // The lock is re-entrant, so PopFront can take it again here. At 1000 of 1000, the
                // oldest item goes and count is back to 1000 after the push.
                if (count == items.Length)
                    PopFront();
                items[(head + count) % items.Length] = item;
                count++;
            }
        }

        public void PopFront()
        {
            lock (sync)
            {
                if (count == 0)
                    return;
                // Resetting the slot releases the buffer's reference to the popped item.
                items[head] = default(T);
                head = (head + 1) % items.Length;
                count--;
            }
        }

        public void Clear()
        {
            lock (sync)
            {
                Array.Clear(items, 0, items.Length);
                head = 0;
                count = 0;
            }
        }
    }
}
