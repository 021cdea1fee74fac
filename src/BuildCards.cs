/*
 * Injects a pin row into each construction card the building-selection overlay creates. The
 * transpiler finds the one DisplayCosts call and the one CanBeBuilt call. Just before the
 * CanBeBuilt call it inserts a call to Attach, passing the prefab, the local loaded two
 * instructions before DisplayCosts (taken as the card) and argument slot 2 (taken as the size).
 * Attach skips bonus lists. It builds a PinTarget whose availability repeats the game's build
 * checks and whose removal check watches the race roster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using SuperFantasyKingdom;
using SuperFantasyKingdom.Buildings;
using SuperFantasyKingdom.UI;

namespace PinABuildCost
{
    [HarmonyPatch(typeof(UIOverlayBuildingSelection), "AddBuildingButtons")]
    internal static class BuildCards
    {
        internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> code = instructions.ToList();
            MethodInfo draw = AccessTools.Method(typeof(UIOverlayBuildingSelection), nameof(UIOverlayBuildingSelection.DisplayCosts));
            MethodInfo canBuild = AccessTools.Method(typeof(BuildingCity), nameof(BuildingCity.CanBeBuilt));
            int drawAt = code.FindIndex(i => i.Calls(draw));
            int condition = code.FindIndex(i => i.Calls(canBuild));
            // The stack shape is only predictable when there is exactly one of each call,
            // CanBeBuilt comes after DisplayCosts, and the instruction two before DisplayCosts
            // loads a local. Any other layout is handed to UnsupportedLayout unchanged.
            if (drawAt < 2 || condition <= drawAt || !LoadsLocal(code[drawAt - 2].opcode) ||
                code.Count(i => i.Calls(draw)) != 1 || code.Count(i => i.Calls(canBuild)) != 1)
                return PinPlugin.UnsupportedLayout(code, "construction");

            // Dup copies the BuildingCity receiver that CanBeBuilt is about to use. Attach
            // consumes that copy with the card and size and returns void, so the original call
            // sees the same stack as before.
            code.InsertRange(condition, new[] {
                new CodeInstruction(OpCodes.Dup),
                new CodeInstruction(code[drawAt - 2].opcode, code[drawAt - 2].operand),
                new CodeInstruction(OpCodes.Ldarg_2),
                CodeInstruction.Call(typeof(BuildCards), nameof(Attach))
            });
            return code;
        }

        internal static bool LoadsLocal(OpCode op)
        {
            // Every short and long ldloc form is accepted, but ldloca is not, so an address load
            // fails the guard.
            return op == OpCodes.Ldloc || op == OpCodes.Ldloc_S || op == OpCodes.Ldloc_0 ||
                op == OpCodes.Ldloc_1 || op == OpCodes.Ldloc_2 || op == OpCodes.Ldloc_3;
        }

        internal static bool IsBonusList(BuildingSize size)
        {
            return size == BuildingSize.BonusMinor || size == BuildingSize.BonusMajor;
        }

        private static void Attach(BuildingCity prefab, GameObject card, BuildingSize size)
        {
            if (IsBonusList(size))
                return;

            PinPlugin.TryAttach(() => PinRow.Create(card, card.GetComponent<Button>(), ForPrefab(prefab)));
        }

        /// <summary>
        /// trackedRoster is sampled once. The removal check fires only for a prefab that was in the
        /// roster then and has left it since, so a prefab that was never listed is never reported
        /// removed. The cost argument in the availability check is ignored.
        /// </summary>
        internal static PinTarget ForPrefab(BuildingCity prefab)
        {
            bool trackedRoster = InRoster(prefab);
            return new PinTarget(prefab, prefab.GetTitle(), () => prefab.GetCost(false), 0,
                cost => CanOffer(prefab),
                () => trackedRoster && !InRoster(prefab));
        }

        private static bool InRoster(BuildingCity prefab)
        {
            return RaceManager.Instance.GetBuildings(prefab.GetBuildingSize()).Contains(prefab.gameObject);
        }

        internal static bool CanOffer(BuildingCity prefab)
        {
            BuildingType type = prefab.GetBuildingType();
            CityManager manager = CityManager.Instance;
            // All four must hold: the city allows the type, bonfires need a positive allowance, a
            // type outside the multi-build list must not already exist, and the prefab's own
            // CanBeBuilt passes.
            return manager.CanBuild(type) &&
                (type != BuildingType.Bonfire || WorldManager.Instance.CanBuildBonfires() > 0) &&
                (RaceManager.Instance.GetCanBeBuiltMultipleTimes().Contains(type) || manager.GetBuilding(type) == null) &&
                prefab.CanBeBuilt();
        }
    }
}
