/*
 * Static helpers that run delegates around disposal, retries and timeouts. DisposeOnException
 * hands a disposable to a callback and disposes it only when the callback throws, while Using
 * always disposes it afterward. All and DisposeAll run every item even after a failure, then throw
 * the first exception caught. Loop retries a function with a pause between attempts, and MaxWait
 * runs a function on its own thread and gives up after a time limit. The void overloads wrap their
 * delegate in one that returns true and reuse the generic versions.
 */
using System;
using System.Threading;

namespace FenvoTra.Common
{
    public class Execute
    {
        public delegate T ExecuteWithDisposeDelegate<T, D>(D disposable) where D : IDisposable;

        /// <summary>
        /// On success the disposable is left open and stays the caller's to dispose. The funct
        /// check sits inside the try, so if that check throws, the disposable is disposed too.
        /// </summary>
        public static T DisposeOnException<T, D>(D disposable, ExecuteWithDisposeDelegate<T, D> funct) where D : IDisposable
        {
            try
            {
                Guard.IsTrue<ArgumentNullException>(funct != null);
                return funct(disposable);
            }
            catch (Exception e)
            {
                if (disposable != null)
                {
                    try
                    {
                        disposable.Dispose();
                    }
                    catch
                    {
                        // If Dispose itself throws, its exception is dropped and the callback's
                        // exception object is thrown instead.
                        throw e;
                    }
                }

                throw;
            }
        }

        public delegate void ExecuteVoidWithDisposeDelegate<D>(D disposable) where D : IDisposable;

        public static void DisposeOnException<D>(D disposable, ExecuteVoidWithDisposeDelegate<D> funct) where D : IDisposable
        {
            DisposeOnException(disposable, (D d) =>
            {
                funct(d);
                return true;
            });
        }

        public delegate void ExecuteVoidDelegate();
        
        public static void All(params ExecuteVoidDelegate[] executes)
        {
            Guard.IsTrue<ArgumentNullException>(executes != null);

            // Every delegate is checked before any runs, so a null entry stops the call with none
            // of them executed.
            foreach (ExecuteVoidDelegate execute in executes)
                Guard.IsTrue<ArgumentNullException>(execute != null);

            // Despite its name, last keeps the first exception; later ones are dropped once every
            // delegate has had its turn.
            Exception last = null;

            foreach (ExecuteVoidDelegate execute in executes)
            {
                try
                {
                    execute();
                }
                catch (Exception e)
                {
                    if (last == null)
                        last = e;
                }
            }

            if (last != null)
                throw last;
        }

        public static void DisposeAll(params IDisposable[] disposables)
        {
            // A null array is a no-op, and null entries are skipped below.
            if (disposables == null)
                return;

            // As in All, the first failing Dispose is rethrown only after every item has been
            // given its Dispose call.
            Exception last = null;

            foreach (IDisposable disposable in disposables)
            {
                if (disposable == null) continue;

                try
                {
                    disposable.Dispose();
                }
                catch (Exception e)
                {
                    if (last == null)
                        last = e;
                }
            }

            if (last != null)
                throw last;
        }

        public delegate T ExecuteDelegate<T>();
        public delegate bool ExecuteCheckTryAgainDelegate(Exception exception, int tryNumber);

        /// <summary>
        /// tries counts attempts, not retries, and timeout is the pause in milliseconds between
        /// them. Example with tries = 3: attempt 1 fails, tryAgainFunct(e, 1) is asked and the
        /// thread sleeps; attempt 2 fails, tryAgainFunct(e, 2) is asked; attempt 3 fails and is
        /// rethrown without asking.
        /// </summary>
        public static T Loop<T>(ExecuteDelegate<T> funct, ExecuteCheckTryAgainDelegate tryAgainFunct, int tries, int timeout)
        {
            Guard.IsTrue<ArgumentException>(funct      != null);
            Guard.IsTrue<ArgumentException>(tryAgainFunct != null);
            Guard.IsTrue<ArgumentException>(tries      > 0);
            Guard.IsTrue<ArgumentException>(timeout    > 0);

            int loop = 0;
            // loop is incremented before the body runs, so the tryNumber passed to tryAgainFunct
            // is 1-based.
            while (loop++ < tries)
            {
                try
                {
                    return funct();
                }
                catch (Exception e)
                {
                    // A false from tryAgainFunct rethrows the current exception at once, with no
                    // sleep.
                    if (loop >= tries || !tryAgainFunct(e, loop))
                        throw;

                    Thread.Sleep(timeout);
                }
            }

            return default(T);
        }

        /// <summary>
        /// checkNull = false allows a null disposable, and a null funct only disposes. Dispose runs
        /// even when funct throws, and funct's exception wins over one from Dispose.
        /// </summary>
        public static void Using<D>(D disposable, ExecuteVoidWithDisposeDelegate<D> funct, bool checkNull=true) where D : IDisposable
        {
            if (checkNull)
                Guard.IsTrue<ArgumentNullException>(disposable != null);

            Exception last = null;
            try
            {
                if (funct != null)
                    funct(disposable);
            }
            catch (Exception e)
            {
                last = e;
            }

            try
            {
                if (disposable != null)
                    disposable.Dispose();
            }
            catch (Exception e)
            {
                if (last == null)
                    last = e;
            }

            if (last != null)
                throw last;
        }

        /// <summary>
        /// msTimeout is in milliseconds. The worker thread stores its result or exception in
        /// captured locals, and completeEvent, set in the worker's finally, is what the caller
        /// waits on.
        /// </summary>
        public static T MaxWait<T>(int msTimeout, ExecuteDelegate<T> funct)
        {
            Guard.IsTrue<ArgumentException>(msTimeout > 0);
            Guard.IsTrue<ArgumentNullException>(funct != null);

            T result = default(T);

            object lockObj = new object();
            bool isCompleted = false;
            Exception exception = null;

            ManualResetEvent completeEvent = new ManualResetEvent(false);
            Thread thread = new Thread(() =>
             {
                 try
                 {
                     try
                     {
                         result = funct();
                     }
                     catch (Exception e)
                     {
                         // lockObj is shared with the timeout branch below, which takes the same
                         // lock before aborting the thread.
                         lock (lockObj)
                         {
                             exception = e;
                         }
                     }
                 }
                 finally
                 {
                     completeEvent.Set();
                 }
             });

            thread.Start();

            // When the wait expires, isCompleted is set to true, so the flag marks a timeout
            // rather than success.
            if (!completeEvent.WaitOne(msTimeout))
            {
                lock (lockObj)
                {
                    isCompleted = true;
                    if (thread.IsAlive)
                        thread.Abort();
                }
            }
            // Join waits for the worker to end on both paths, so result and exception are no
            // longer being written when they are read below.
            thread.Join();
            completeEvent.Dispose();

            // A timeout takes precedence over any captured exception, and a result that lands just
            // after the wait expired still counts as a timeout.
            if (isCompleted)
                throw new Exception("WAIT_TIMEOUT");
            
            if (exception != null)
                throw exception;

            return result;
        }

        public static void MaxWait(int msTimeout, ExecuteVoidDelegate funct)
        {
            MaxWait(msTimeout, () =>
            {
                funct();
                return true;
            });
        }
    }
}
