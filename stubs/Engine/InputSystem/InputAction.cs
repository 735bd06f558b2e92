// Stand-in for UnityEngine.InputSystem (InputAction): there is no input device here. An action is a plain holder of
// its name, type and binding path; while enabled, the host can press its control (InputAction.Press("<Keyboard>/escape")),
// which raises `performed` on every enabled action bound to that path, as a key press would.
using System;
using System.Collections.Generic;

namespace UnityEngine.InputSystem
{
    public enum InputActionType { Value }

    public sealed class InputAction : IDisposable
    {
        public struct CallbackContext { }

        static readonly List<InputAction> enabledActions = new List<InputAction>();
        readonly string name, bindingPath;
        readonly InputActionType type;
        bool enabled;

        public event Action<CallbackContext> performed;

        public InputAction(string name = null, InputActionType type = default, string binding = null)
        {
            this.name = name;
            this.type = type;
            bindingPath = binding;
        }

        public void Enable()
        {
            if (enabled) return;
            enabled = true;
            enabledActions.Add(this);
        }

        public void Disable()
        {
            enabled = false;
            enabledActions.Remove(this);
        }

        public void Dispose()
        {
            Disable();
            performed = null;
        }

        /// <summary>The host's key press: raises `performed` on the enabled actions bound to <paramref name="controlPath"/>; returns how many.</summary>
        public static int Press(string controlPath)
        {
            int n = 0;
            foreach (var a in enabledActions.ToArray())
                if (a.enabled && string.Equals(a.bindingPath, controlPath, StringComparison.OrdinalIgnoreCase))
                {
                    n++;
                    a.performed?.Invoke(default);
                }
            return n;
        }
    }
}
