/*
 * Picks the country block of VPN servers whose first server answers a ping first. OrderByPing tags
 * each server with its block's key and pings the first server of each block in parallel through
 * PingAsync. PingAsync collects the servers that answer into a shared, locked list, and
 * OrderByPing waits for the first success. It then reports the matching block, or failure, through
 * the status event, which also records the status in CurrentStatus. Callers reach the shared
 * instance through GetInstance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using RenmeLin.Common;
using RenmeLin.Maintenance;
using RenmeLin.Models;

namespace RenmeLin.Client.Lib {

  /// <summary>
  /// IDLE comes first so that a manager that has not ordered anything yet is not busy.
  /// </summary>
  public enum ClosestServerStatus {
    IDLE,
    ISBUSY,
    SUCCESS,
    ERROR
  }

  public class ClosestServerEventArgs : EventArgs {

    public ClosestServerStatus Status { get; private set; }
    public List<VPNServer> FastestBlock { get; private set; }

    public ClosestServerEventArgs() {}

    public ClosestServerEventArgs(ClosestServerStatus status) {
      Status = status;
    }

    public ClosestServerEventArgs(ClosestServerStatus status, List<VPNServer> block) {
      Status = status;
      FastestBlock = block;
    }
  }

  public class ClosestServerManager {
    private static ClosestServerManager singletonInstance;

    public static ClosestServerManager GetInstance() {
      if (singletonInstance == null) {
        singletonInstance = new ClosestServerManager();
      }

      return singletonInstance;
    }

    public delegate void ClosestServerStatusChanged(Object sender, ClosestServerEventArgs e);
    public event ClosestServerStatusChanged OnClosestServerStatusChanged;

    private void RaiseClosestServerStatusChanged(ClosestServerEventArgs args) {
      // The status is stored before handlers run, so a handler that reads CurrentStatus already
      // sees the new value.
      CurrentStatus = args.Status;
      if (OnClosestServerStatusChanged != null) {
        OnClosestServerStatusChanged(this, args);
      }
    }

    public ClosestServerStatus CurrentStatus { get; set; }

    public bool IsEnabled() {
      return Utils.PingEvdaLix();
    }

    /// <summary>
    /// Example: blocks "de" [a, b] and "us" [c] ping only a and c. If c answers first, results
    /// holds c and SUCCESS carries the "us" list. An empty dictionary starts no pings, skips the
    /// wait and ends with ERROR.
    /// </summary>
    public void OrderByPing(Dictionary<string, List<VPNServer>> vpnBlocks) {
      RaiseClosestServerStatusChanged(new ClosestServerEventArgs(ClosestServerStatus.ISBUSY));
      Logger.Log("Started pinging servers", Logger.LogType.Info);

      List<VPNServer> results = new List<VPNServer>();

      //Task for each Block
      List<Task<PingReply>> tasks = new List<Task<PingReply>>();
      foreach(string key in vpnBlocks.Keys) {
        vpnBlocks[key].ForEach(delegate(VPNServer server) {
          server.CountryCode = key;
        });
        tasks.Add(PingAsync(vpnBlocks[key].FirstOrDefault(), results));
      }

      try {
        // Waits until one ping has succeeded, or until every ping has finished without one, in
        // which case results is empty and ERROR is raised.
        var pending = tasks.ToList();
        while(results.Count == 0 && pending.Count > 0) {
          pending.RemoveAt(Task.WaitAny(pending.ToArray()));
        }
      } catch(AggregateException) {
        Logger.Log("Ping failed for server", Logger.LogType.Error);
      }
      Logger.Log("Done pinging servers", Logger.LogType.Info);

      if(results != null && results.Count > 0) {
        // Only the first server of each block was pinged, so the block is found by comparing each
        // block's first host with the host of the first server that succeeded.
        RaiseClosestServerStatusChanged(new ClosestServerEventArgs(ClosestServerStatus.SUCCESS, vpnBlocks.Values.FirstOrDefault(a => a[0].Host == results.FirstOrDefault().Host)));
      }
      else { RaiseClosestServerStatusChanged(new ClosestServerEventArgs(ClosestServerStatus.ERROR)); }
    }

    /// <summary>
    /// Wraps the event-based Ping in a task that completes with the reply whether the ping
    /// succeeded or failed. Only successful servers get their round-trip time stored in Ping and
    /// are added to the shared list.
    /// </summary>
    private Task<PingReply> PingAsync(VPNServer server, List<VPNServer> result) {
      var tcs = new TaskCompletionSource<PingReply>();
      var ping = new Ping();
      ping.PingCompleted += (obj, e) => {
        if(e.Reply != null && e.Reply.Status == IPStatus.Success) {
          server.Ping = e.Reply.RoundtripTime;
          lock(result) {
            result.Add(server);
          }
        }
        tcs.SetResult(e.Reply);
        ping.Dispose();
      };

      ping.SendAsync(server.Host, null);
      return tcs.Task;
    }
  }
}
