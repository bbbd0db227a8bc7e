using System;
using System.Collections.Generic;
using System.Threading;
using Autodesk.AutoCAD.DatabaseServices;

namespace Ralvenor.Plugin;

/// <summary>
/// Tallies a document's changes between the start and end of one prompt.
/// </summary>
internal sealed class DocWatch
{
  public readonly object Gate = new();
  public readonly List<string> Recent = new();
  public ObjectId[] Selection = new ObjectId[0];
  public readonly List<ObjectId> Added = new();
  public readonly HashSet<ObjectId> Erased = new();
  public readonly HashSet<ObjectId> Modified = new();
  public readonly List<string> Started = new();
  /// <summary>Tick of the last activity in this window.</summary>
  public long LastActivity = Environment.TickCount;
  public string Prompt;
  public bool Cancelled, Failed;
  public volatile bool Quiet;

  /// <summary>
  /// Interlocked keeps the 64-bit write whole, so it needs no lock on Gate.
  /// </summary>
  public void Touch() => Interlocked.Exchange(ref LastActivity, Environment.TickCount);

  /// <summary>Starts a fresh window.</summary>
  public void Begin()
  {
    lock (Gate) {
      // Recent and Selection are left as they are, so they carry over from one window to the next.
      Added.Clear(); Erased.Clear(); Modified.Clear(); Started.Clear();
      Prompt = null; Cancelled = Failed = false; Quiet = false;
    }
    Touch();
  }
}
