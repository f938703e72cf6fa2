using System;
using System.Collections.Generic;
using System.Threading;

namespace Common
{
    public class BlockingQueue<T> : IDisposable
    {   // Syncronised queue, supporting multiple consumers and producers

     // Waits if no space in queue.
        public bool Closed { get; private set; }

        public int Count
        {
            get
            {
                lock (queue) //sync
                {
                    return queue.Count;
                }
            }
        }

    //Private
        Queue<T> queue = new Queue<T>();
        /// <summary>
        /// is_not_full starts set so producers can add at once; is_not_empty starts reset so
        /// consumers wait.
        /// </summary>
        System.Threading.ManualResetEvent
                is_not_full = new System.Threading.ManualResetEvent(true),
                is_not_empty = new System.Threading.ManualResetEvent(false);

        public int Limit { get; private set; }

        public string Status { get; set; }

        public BlockingQueue(int limit)
        {
            Limit = limit;
            Closed = false;
        }

        public void Dispose()
        {
            Close();
        }

        /// <summary>
        /// After closing, events stay set, so Add returns without enqueuing and Get returns
        /// default(T) once the queue is empty.
        /// </summary>
        public void Close()
        {
            lock (queue) //sync
            {
                Closed = true;
                is_not_empty.Set();    // release waiters on empty
                is_not_full.Set();     // release waiters on full
            }
        }

        public void Add(T obj)
        {
            is_not_full.WaitOne();  // Wait for space
            if (Closed) return;

            lock (queue) //sync
            {
                queue.Enqueue(obj);  // insert object at end
                // Reaching Limit blocks further producers until consumers drain the queue to below
                // half of it.
                if (!Closed && queue.Count >= Limit) 
                    is_not_full.Reset(); // if full, don't let producer add
                is_not_empty.Set(); // tell consumer we can read
            }
        }

        public T Get()
        {
            T item = default(T);
            bool done = false;
            while (!done)
            {
                is_not_empty.WaitOne(); // Wait for data

                lock (queue) //sync
                {
                    done = queue.Count > 0 || Closed;
                    if (queue.Count > 0) 
                        item = queue.Dequeue(); // remove object from front.

                    // The event stays set after Close so that consumers never block again.
                    if (!Closed && queue.Count == 0) 
                        is_not_empty.Reset(); // if no data, don't let consumers read.

                    // Hysteresis: with Limit 10, producers resume only once the count drops below 5,
                    // not at 9.
                    if (queue.Count < Limit / 2 || queue.Count == 0) 
                        is_not_full.Set();   // not full enough for producer to wait.
                }
            }

            return item;
        }
    }
}
