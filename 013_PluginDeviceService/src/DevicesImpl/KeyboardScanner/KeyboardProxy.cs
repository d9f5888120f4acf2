using System;
using System.Collections.Generic;
using Plugin.DeviceService.WindowsInput;

namespace Plugin.DeviceService.DevicesImpl.KeyboardScanner
{
    /// <summary>
    /// Catches the keys a keyboard scanner types between its prefix and suffix. Holds the settings
    /// here; catching keys is not there yet, so Start refuses.
    /// </summary>
    internal class KeyboardProxy
    {
        public delegate void ReceivedKeyboardKeyActionsDelegate(Object sender, List<KeyboardKeyAction> actions);
        public event ReceivedKeyboardKeyActionsDelegate ReceivedKeyboardKeyActionsEvent;

        private List<VirtualKeyCode> _Prefix = new List<VirtualKeyCode>();
        private List<VirtualKeyCode> _Suffix = new List<VirtualKeyCode>();
        private Int32 _SymbolTimeout;
        private Boolean _Enabled;

        public Boolean IsProxyEnabled()
        {
            return _Enabled;
        }

        public void Start()
        {
            throw new NotImplementedException("KeyboardProxy.Start");
        }

        public void Stop()
        {
            _Enabled = false;
        }

        public void SetPrefix(List<VirtualKeyCode> prefix)
        {
            _Prefix = prefix;
        }

        public void SetSuffix(List<VirtualKeyCode> suffix)
        {
            _Suffix = suffix;
        }

        public List<VirtualKeyCode> GetPrefix()
        {
            return _Prefix;
        }

        public void SetSymbolTimeout(Int32 timeout)
        {
            _SymbolTimeout = timeout;
        }
    }

    /// <summary>
    /// Turns caught key actions into the text they type; not there yet.
    /// </summary>
    internal class KeyboardChars
    {
        public void SetCapsLockState(Boolean capsLock)
        {
            throw new NotImplementedException("KeyboardChars.SetCapsLockState");
        }

        public void SetKeyboardActions(List<KeyboardKeyAction> actions)
        {
            throw new NotImplementedException("KeyboardChars.SetKeyboardActions");
        }

        public String GetString()
        {
            throw new NotImplementedException("KeyboardChars.GetString");
        }
    }
}
