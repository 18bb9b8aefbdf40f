/*
 * Puts text on the WPF clipboard from any thread. On a single-threaded apartment thread it writes
 * directly. When the thread is not STA, or the direct write throws, it runs the same write on a
 * new STA thread and blocks until that finishes. Failures on either path are swallowed.
 */
using System;
using System.Threading;
using System.Windows;

namespace Zalnovel.Platform
{
    public static class ThreadSafeClipboard
    {
        public static void SetText(string text)
        {
            if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            {
                try
                {
                    Clipboard.SetDataObject(text);
                    return;
                }
                catch (Exception) { }
            }

            var thread = new Thread(() => SetTextInternal(text));
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            thread.Join();
        }

        private static void SetTextInternal(string text)
        {
            try { Clipboard.SetDataObject(text); }
            catch (Exception) { }
        }
    }
}
