// Stand-in for Unity's Input System package (plain C#, no devices): player input with actions, bindings
// by control scheme, devices holding button controls, and presses that count for the frame they happen in.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public struct InputBinding
    {
        public string effectivePath { get; set; }
        public string effectiveInteractions { get; set; }
        /// <summary>Control schemes this binding belongs to, separated by ';'.</summary>
        public string groups { get; set; }
        public bool isComposite { get; set; }
        public bool isPartOfComposite { get; set; }
    }

    public class InputAction
    {
        int performedFrame = -1;

        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public bool enabled { get; set; }
        public string interactions { get; set; } = "";
        public List<InputBinding> bindings { get; } = new();

        public void Perform() => performedFrame = Time.frameCount;
        public bool WasPerformedThisFrame() => enabled && performedFrame == Time.frameCount;

        /// <summary>The first binding in the control scheme, or -1.</summary>
        public int GetBindingIndex(string group) =>
            bindings.FindIndex(b => (b.groups ?? "").Split(';').Contains(group));

        /// <summary>The last part of the binding's path, e.g. "tab" for "&lt;Keyboard&gt;/tab".</summary>
        public string GetBindingDisplayString(int bindingIndex) =>
            bindingIndex < 0 || bindingIndex >= bindings.Count ? "" : bindings[bindingIndex].effectivePath?.Split('/').Last() ?? "";
    }

    public class InputActionAsset
    {
        public List<InputAction> actions { get; } = new();
        /// <summary>By "Map/Action" as the asset names it.</summary>
        public InputAction FindAction(string actionNameOrId) => actions.FirstOrDefault(a => a.name == actionNameOrId);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new();
        public string currentControlScheme { get; set; }
        public List<InputDevice> devices { get; } = new();
    }

    public class InputControl
    {
        public InputControl(string name) { this.name = name; }
        public string name { get; }
    }

    /// <summary>A device named like "Keyboard", its controls by name like "tab".</summary>
    public class InputDevice : InputControl
    {
        public InputDevice(string name) : base(name) { }
        public List<InputControl> controls { get; } = new();
    }

    public static class InputControlPath
    {
        /// <summary>Matches "&lt;Device&gt;/control" against the device's name and its controls.</summary>
        public static TControl TryFindControl<TControl>(InputControl control, string path) where TControl : InputControl
        {
            if (control is not InputDevice device || string.IsNullOrEmpty(path)) return null;
            var parts = path.Split('/');
            if (parts.Length != 2 || parts[0].Trim('<', '>') != device.name) return null;
            return device.controls.FirstOrDefault(c => c.name == parts[1]) as TControl;
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl
    {
        int pressedFrame = -1;
        public ButtonControl(string name) : base(name) { }
        public void Press() => pressedFrame = Time.frameCount;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
    }
}
