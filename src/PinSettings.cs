/*
 * Binds five BepInEx entries across the HUD, Notifications and Shortcuts sections of the add-on's
 * config file. The checklist mode, HUD placement and ready notification are exposed directly. The
 * two shortcut toggles stay private and are only read through AllowsShortcut, which picks one by
 * input kind.
 */
using BepInEx.Configuration;

namespace PinABuildCost;

internal sealed class PinSettings
{
  internal ConfigEntry<ChecklistMode> Checklist { get; }

  internal ConfigEntry<HudPlacement> Placement { get; }

  internal ConfigEntry<bool> ReadyNotification { get; }

  readonly ConfigEntry<bool> keyboardShortcut;
  readonly ConfigEntry<bool> controllerShortcut;

  internal PinSettings(ConfigFile config)
  {
    Checklist = config.Bind("HUD", "Checklist", ChecklistMode.Full,
      "Full shows every material and shortage. MissingOnly hides checked rows. Compact uses shorter quantity labels.");
    Placement = config.Bind("HUD", "Placement", HudPlacement.Automatic,
      "Automatic uses the game's available HUD space. PreferLeft and PreferRight try that side first and fall back if blocked.");
    ReadyNotification = config.Bind("Notifications", "ReadyNotification", false,
      "Use the game's alert when the pinned purchase first becomes available. Already-ready pins and replayed alerts stay quiet.");
    keyboardShortcut = config.Bind("Shortcuts", "KeyboardShortcut", true,
      "Use the game's UI/Tab binding for pin actions with keyboard and mouse. Mouse clicks still work when disabled.");
    controllerShortcut = config.Bind("Shortcuts", "ControllerShortcut", true,
      "Use the game's UI/Tab binding for pin actions with a controller. Focused confirmation still works when disabled.");
  }

  /// <summary>
  /// true selects the controller toggle and false the keyboard-and-mouse toggle. Both default to
  /// true.
  /// </summary>
  internal bool AllowsShortcut(bool controller) =>
    controller ? controllerShortcut.Value : keyboardShortcut.Value;
}

/// <summary>
/// Saved by name in the config file. MissingOnly lists only short materials; Compact shortens the
/// quantity labels.
/// </summary>
internal enum ChecklistMode { Full, MissingOnly, Compact }

/// <summary>
/// Which side of the header's resource bar PinHud tries first.
/// </summary>
internal enum HudPlacement { Automatic, PreferLeft, PreferRight }
