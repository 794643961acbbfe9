// Stand-in for the Poltergeist mod (namespace Poltergeist, plug-in coderCleric.Poltergeist): its ghost camera
// with ghost power, its interact and light keys, and its vanilla mode switch.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Poltergeist
{
    public static class Patches
    {
        public static bool vanillaMode;
    }

    public static class PoltergeistCustomInputs
    {
        public static readonly InputAction InteractButton = new InputAction("Interact");
        public static readonly InputAction LightButton = new InputAction("Light");
        private const string InteractKey = "E";

        public static string GetInteractString() { return InteractKey; }
    }

    public class SpectatorCamController : MonoBehaviour
    {
        public static SpectatorCamController instance;

        private float power;
        private float maxPower = 100f;
        private const float Regen = 1f;
        private bool lightOn;

        public float Power { get { return power; } }

        private void Awake() { instance = this; }

        internal void SetPower(float value, float max)
        {
            power = value;
            maxPower = max;
        }

        // Power regenerates up to its maximum, the cursor tip shows what can be interacted with (nothing
        // here), and the keys pressed this frame act.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate()
        {
            power = Mathf.Min(maxPower, power + Regen * Time.deltaTime);
            StartOfRound.Instance.localPlayerController.cursorTip.text = "";
            if (PoltergeistCustomInputs.InteractButton.WasPressedThisFrame()) DoInteract();
            if (PoltergeistCustomInputs.LightButton.WasPressedThisFrame()) SwitchLight();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DoInteract() { Console.WriteLine("Poltergeist: interact"); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SwitchLight()
        {
            lightOn = !lightOn;
            Console.WriteLine("Poltergeist: light " + (lightOn ? "on" : "off"));
        }
    }
}
