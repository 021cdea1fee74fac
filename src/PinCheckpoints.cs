/*
 * Keeps the pin in the game's save. SaveScope takes one Snapshot for the whole save, and each
 * WriteGameData stores it in a record file beside the save file (or removes that file when there
 * is no pin). ReadGameData reads the record of the save being read, and LoadKingdom hands it to
 * QueueRestore, so a save without a record clears the pin.
 */
using System.IO;
using HarmonyLib;
using SuperFantasyKingdom;
using UnityEngine;

namespace PinABuildCost;

internal static class PinCheckpoints
{
  static CheckpointOffer saving, loaded;
  static int saveDepth;

  static string RecordPath(string save) => save + ".pinabuildcost";

  [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.SaveGame))]
  internal static class SaveScope
  {
    static void Prefix()
    {
      if (saveDepth++ == 0 && PinPlugin.Instance != null)
        PinPlugin.TryAttach(() => saving = PinPlugin.Instance.Snapshot());
    }

    static void Finalizer() { if (--saveDepth == 0) saving = null; }
  }

  [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.WriteGameData))]
  internal static class WriteGameData
  {
    static void Postfix(string path)
    {
      if (PinPlugin.Instance == null) return;
      PinPlugin.TryAttach(() =>
      {
        // A write outside a save scope takes its own snapshot.
        var offer = saveDepth > 0 ? saving : PinPlugin.Instance.Snapshot();
        if (offer == null) File.Delete(RecordPath(path));
        else File.WriteAllText(RecordPath(path), JsonUtility.ToJson(offer));
      });
    }
  }

  [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.ReadGameData))]
  internal static class ReadGameData
  {
    static void Postfix(string path)
    {
      if (PinPlugin.Instance == null) return;
      loaded = null;
      PinPlugin.TryAttach(() =>
      {
        if (File.Exists(RecordPath(path)))
          loaded = JsonUtility.FromJson<CheckpointOffer>(File.ReadAllText(RecordPath(path)));
      });
    }
  }

  [HarmonyPatch(typeof(GameDataManager), nameof(GameDataManager.LoadKingdom))]
  internal static class LoadKingdom
  {
    static void Postfix()
    {
      if (PinPlugin.Instance == null) return;
      var saved = loaded;
      loaded = null;
      PinPlugin.TryAttach(() => PinPlugin.Instance.QueueRestore(saved));
    }
  }
}
