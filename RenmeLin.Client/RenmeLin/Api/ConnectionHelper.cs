using GalaSoft.MvvmLight.Threading;
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Threading;
using RenmeLin.Client.Lib;
using RenmeLin.Common;

namespace RenmeLin.Api {

  public class ConnectionHelper {

    private int countFailedAttempts = 0;
    private Action callback;
    private Action errorCallback;
    public int MaxFailedAttempts { get; set; }

    /// <summary>
    /// interval is in seconds, and attempts includes the first check. With 3 and 2, a check runs
    /// now, then ticks come at about 2 s and 4 s. errorCallback fires after the second failed tick.
    /// </summary>
    public ConnectionHelper(Action callback, Action errorCallback, int interval = 2, int attempts = 3) {
      MaxFailedAttempts = attempts;
      this.callback = callback;
      this.errorCallback = errorCallback;

      // On success, callback runs synchronously on the caller's thread and no timer starts.
      if (Utils.PingEvdaLix()) {
        callback();
        return;
      }

      countFailedAttempts++;

      // The timer is created on the UI thread so its ticks run there.
      DispatcherHelper.CheckBeginInvokeOnUI(() => {
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
        dispatcherTimer.Interval = TimeSpan.FromSeconds(interval);
        dispatcherTimer.Tick += onTick;
        dispatcherTimer.Start();
      });
    }

    private void onTick(object sender, EventArgs e) {
      // The ping runs off the UI thread; stopping the timer and the callbacks go back through the
      // dispatcher. A ping may outlast the interval, so workers overlap: the count is incremented
      // atomically, and only the first worker to reach the dispatcher while the timer still runs
      // calls back.
      BackgroundHelper.DoWork(delegate (object s, DoWorkEventArgs args) {
        if (Utils.PingEvdaLix()) {
          DispatcherHelper.CheckBeginInvokeOnUI(() => {
            if (!((DispatcherTimer)sender).IsEnabled) return;
            ((DispatcherTimer)sender).Stop();
            callback();
          });
        }
        else {
          Logger.Log("no internet connection yet", Logger.LogType.Info);
          if (Interlocked.Increment(ref countFailedAttempts) == MaxFailedAttempts) {
            DispatcherHelper.CheckBeginInvokeOnUI(() => {
              if (!((DispatcherTimer)sender).IsEnabled) return;
              ((DispatcherTimer)sender).Stop();
              errorCallback();
            });
          }
        }
      });
    }

  }

}
