/*
 * Runs async work synchronously by installing a private SynchronizationContext that queues posted
 * callbacks and drains them on the calling thread until the work marks itself complete. The void
 * overload funnels into the generic one, which owns all the pump logic. The file also has Base64
 * helpers that pass null through and use UTF-8, and a per-character XOR.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Fennorix
{
    public static class AsyncHelpers
    {
        /// <summary>
        /// Runs an async method to completion on the calling thread. Its continuations are pumped
        /// here, so a call from the main thread does not deadlock it.
        /// </summary>
        public static void RunSync(Func<Task> task)
        {
            // The task is wrapped as a Task<bool> so only one overload holds the pump; the true
            // result is thrown away.
            RunSync(async () => { await task(); return true; });
        }

        public static T RunSync<T>(Func<Task<T>> task)
        {
            // The caller's context is saved here and restored in finally, even when the pump
            // throws.
            var previous = SynchronizationContext.Current;
            var context = new PumpContext();
            SynchronizationContext.SetSynchronizationContext(context);
            T result = default(T);
            try
            {
                // The delegate is posted instead of called, so it starts inside Run with the pump
                // context current. Its awaits capture that context and queue their continuations
                // back here.
                context.Post(async _ =>
                {
                    // Exceptions are stored instead of escaping the async void callback. Complete
                    // is posted in finally, so Run stops on both success and failure.
                    try { result = await task(); }
                    catch (Exception e) { context.Error = e; }
                    finally { context.Complete(); }
                }, null);
                // This blocks until the item queued by Complete sets done. Items queued after that
                // item are never run.
                context.Run();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            // The stored exception comes back as the inner exception of an AggregateException, not
            // as its original type.
            if (context.Error != null)
                throw new AggregateException(context.Error);
            return result;
        }

        class PumpContext : SynchronizationContext
        {
            /// <summary>
            /// Posting threads and the pumping thread share this queue. Every access holds its
            /// lock, which is also the monitor that Run waits on.
            /// </summary>
            readonly Queue<Tuple<SendOrPostCallback, object>> items = new Queue<Tuple<SendOrPostCallback, object>>();
            /// <summary>
            /// Only the item posted by Complete writes this, and it runs on the pumping thread,
            /// which is also the only reader.
            /// </summary>
            bool done;
            public Exception Error;

            public override void Post(SendOrPostCallback d, object state)
            {
                lock (items)
                {
                    items.Enqueue(Tuple.Create(d, state));
                    // Wakes Run if it is waiting on an empty queue.
                    Monitor.Pulse(items);
                }
            }

            /// <summary>
            /// Send only queues the callback and returns before it runs.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => Post(d, state);

            /// <summary>
            /// Completion is queued behind the earlier items, so continuations already waiting run
            /// first.
            /// </summary>
            public void Complete() => Post(_ => done = true, null);

            public void Run()
            {
                while (!done)
                {
                    Tuple<SendOrPostCallback, object> item;
                    lock (items)
                    {
                        // The loop checks the count again after every wake.
                        while (items.Count == 0)
                            Monitor.Wait(items);
                        item = items.Dequeue();
                    }
                    // The callback runs outside the lock, so other threads can post while it runs.
                    item.Item1(item.Item2);
                }
            }

            /// <summary>
            /// Copies are the same instance, so they still post onto this queue.
            /// </summary>
            public override SynchronizationContext CreateCopy() => this;
        }

        public static string Base64Encode(string plainText)
        {
            return plainText == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(plainText));
        }

        public static string Base64Decode(string base64EncodedData)
        {
            return base64EncodedData == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(base64EncodedData));
        }

        /// <summary>
        /// XORs each character with the key; applying it twice gives the text back.
        /// </summary>
        public static string EncryptDecrypt(string text, int key)
        {
            // text must not be null. For example, 'A' (65) with key 1 gives '@' (64).
            var output = new StringBuilder(text.Length);
            foreach (var c in text)
                output.Append((char)(c ^ key));
            return output.ToString();
        }
    }
}
