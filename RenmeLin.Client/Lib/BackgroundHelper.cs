/*
 * Runs a callback on a thread-pool thread through a new BackgroundWorker, returning immediately
 * without waiting.
 */
namespace RenmeLin.Client.Lib {
  using System.ComponentModel;

  public class BackgroundHelper {
    public static void DoWork(DoWorkEventHandler callback) {
      BackgroundWorker bw = new BackgroundWorker();
      bw.DoWork += callback;
      bw.RunWorkerAsync();
    }
  }
}
