/*
 * After Start, sends a "Time has passed" notification through the messenger every 500 ms. The
 * ticks are raised on thread-pool threads, not the UI thread.
 */
using System;
using System.Timers;
using GalaSoft.MvvmLight.Messaging;

namespace Garrodex.Maxdb.Vss.LogViewer.Services
{
    public class TimerService
    {
        private readonly IMessenger _messenger;
        private Timer _timer;

        public TimerService(IMessenger messenger)
        {
            this._messenger = messenger;
        }

        public void TimerTicker(object s, EventArgs e)
        {
            this._messenger.Send(new NotificationMessage("Time has passed") );
        }

        public void Start()
        {
            _timer = new Timer(500);
            _timer.Elapsed += TimerTicker;
            _timer.AutoReset = true;
            _timer.Enabled = true;
        }
    }
}
