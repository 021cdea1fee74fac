using SuperFantasyKingdom;
using TMPro;
using UnityEngine.UI;
using HarmonyLib;

namespace PinABuildCost
{
}
