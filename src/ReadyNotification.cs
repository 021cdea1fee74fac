/*
 * Decides when the pinned cost's ready alert may show. ReachedReady follows the checklist status
 * and is true only when a status seen as not ready turns Ready. TryRecord keeps every run, race
 * and offer that already alerted in one file, so a replayed alert stays quiet after a restart.
 */
using System.Collections.Generic;
using System.IO;
using SuperFantasyKingdom;
using UnityEngine;

namespace PinABuildCost;

internal sealed class ReadyNotification
{
  readonly string path;
  HashSet<string> recorded;
  /// <summary>
  /// Null until the first read after a reset, so a pin that is already ready then stays quiet.
  /// </summary>
  bool? wasReady;

  internal ReadyNotification(string path) { this.path = path; }

  internal void Reset() => wasReady = null;

  internal bool ReachedReady(CostChecklist checklist)
  {
    var ready = checklist.Status == CostChecklist.Ready;
    var reached = wasReady == false && ready;
    wasReady = ready;
    return reached;
  }

  /// <summary>
  /// One line per alert: the run, the race and the captured offer as JSON.
  /// </summary>
  internal bool TryRecord(string runId, Race race, CheckpointOffer offer)
  {
    if (runId == null || offer == null) return false;
    recorded ??= new(File.Exists(path) ? File.ReadAllLines(path) : System.Array.Empty<string>());
    var line = runId + "\t" + race + "\t" + JsonUtility.ToJson(offer);
    if (!recorded.Add(line)) return false;
    File.AppendAllLines(path, new[] { line });
    return true;
  }
}
