/*
 * Shows a console spinner on a background thread while a long call runs on the caller's thread.
 * Start records the cursor column and redraws one of four frames there every 250 ms. Stop requests
 * cancellation and blocks until the worker has blanked that cell and put the cursor back on the
 * same column.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Melretro.Windows.HyperVVhd.Console
{
    class BusyAnimation : IDisposable
    {
        private BackgroundWorker _Worker;
        public BusyAnimation()
        {
        }

        public void Start()
        {
            _Worker = new BackgroundWorker();
            _Worker.WorkerSupportsCancellation = true;
            _Worker.DoWork += (sender, e) =>
            {
                int left = System.Console.CursorLeft;
                // Cancellation is checked only after a full four-frame cycle, so the loop can keep
                // drawing for up to about one second after Stop.
                while(!_Worker.CancellationPending)
                {
                    var frames = new[] {'|', '/', '-', '\\'};
                    foreach (var frame in frames)
                    {
                        System.Console.CursorLeft = left;
                        System.Console.Write(frame);
                        Thread.Sleep(250);
                    }
                }

                System.Console.CursorLeft = left;
                System.Console.Write(" ");
                System.Console.CursorLeft = left;
            };

            _Worker.RunWorkerAsync();
        }

        public void Stop()
        {
            _Worker.CancelAsync();
            // Polling in 500 ms steps means Stop returns only after the worker's cleanup write has
            // finished.
            while (_Worker.IsBusy)
            {
                Thread.Sleep(500);
            }
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Worker.Dispose();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
