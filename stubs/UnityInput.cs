// Stand-in for Unity's Input System (UnityEngine.InputSystem) and TextMeshPro (TMPro). The host's part
// sets the values and presses; a press counts for the next frame only.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private int pressedFrame = -1;
        public void Press() { pressedFrame = Time.frameCount + 1; }
        public bool wasPressedThisFrame { get { return pressedFrame == Time.frameCount; } }
    }
}

namespace UnityEngine.InputSystem
{
    public class Mouse
    {
        public static Mouse current { get; set; } = new Mouse();
        public readonly ButtonControl leftButton = new ButtonControl(), rightButton = new ButtonControl();
    }

    public class Gamepad
    {
        public static Gamepad current { get; set; }
        public readonly ButtonControl rightTrigger = new ButtonControl(), leftTrigger = new ButtonControl();
    }

    public class InputAction
    {
        public readonly string name;
        public object value;
        private readonly ButtonControl button = new ButtonControl();

        public InputAction(string name) { this.name = name; }

        public T ReadValue<T>() where T : struct { return value is T v ? v : default(T); }
        public void Press() { button.Press(); }
        public bool WasPressedThisFrame() { return button.wasPressedThisFrame; }
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();

        // Every name asked for has its action here, so the host's part can set any of them.
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (!actions.TryGetValue(actionNameOrId, out InputAction a)) actions[actionNameOrId] = a = new InputAction(actionNameOrId);
            return a;
        }
    }

    public class PlayerInput
    {
        public readonly InputActionAsset actions = new InputActionAsset();
    }
}

namespace TMPro
{
    public class TextMeshProUGUI
    {
        public string text = "";
    }
}
