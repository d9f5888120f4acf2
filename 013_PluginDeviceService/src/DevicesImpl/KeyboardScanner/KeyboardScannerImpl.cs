/*
 * Wraps a keyboard proxy that gathers scanner keystrokes and turns each batch it reports into a
 * string, raised through KeyboardScannerStringCodeEvent. Prefix, suffix and symbol timeout reach
 * the proxy only while it is stopped, so settings are applied first and Start is called
 * afterwards. Start, Stop and the setters return false instead of acting when the proxy is in the
 * wrong state.
 */
using System;
using System.Collections.Generic;

using System.Text;
using Plugin.DeviceService.WindowsInput;

using System.Windows.Forms;

namespace Plugin.DeviceService.DevicesImpl.KeyboardScanner
{
    //Клас имплементации прокси клавиатуры
    internal class KeyboardScannerImpl
    {

        public delegate void StringCodeDelegate(Object sender, String code);
        public event StringCodeDelegate KeyboardScannerStringCodeEvent;


        private KeyboardProxy _KeyboardProxy;

        internal KeyboardScannerImpl()
        {
            _KeyboardProxy = new KeyboardProxy();
            // Subscribed once for the object's lifetime; Stop does not detach it.
            _KeyboardProxy.ReceivedKeyboardKeyActionsEvent += new KeyboardProxy.ReceivedKeyboardKeyActionsDelegate(KeyboardKeyActionsHandler);
        }

        internal Boolean Start()
        {
            Boolean res = false;

            // Returns false both when the proxy is already enabled and when its Start throws; the
            // exception is swallowed.
            if (!_KeyboardProxy.IsProxyEnabled())
            {
                try
                {
                    _KeyboardProxy.Start();
                    res = true;
                }
                catch (Exception)
                {
                    res = false;
                }
            }

            return res;
        }

        internal Boolean Stop()
        {
            Boolean res = false;

            // Mirrors Start: returns false when already stopped or when stopping throws.
            if (_KeyboardProxy.IsProxyEnabled())
            {
                try
                {
                    _KeyboardProxy.Stop();
                    res = true;
                }
                catch (Exception)
                {
                    res = false;
                }
            }

            return res;
        }

        internal Boolean SetPrefix(List<VirtualKeyCode> prefix)
        {
            Boolean res = false;

            // Changes are refused while running, so callers must Stop, set, then Start again.
            if (!_KeyboardProxy.IsProxyEnabled())
            {
                _KeyboardProxy.SetPrefix(prefix);
                res = true;
            }

            return res;
        }

        internal Boolean SetSuffix(List<VirtualKeyCode> suffix)
        {
            Boolean res = false;

            if (!_KeyboardProxy.IsProxyEnabled())
            {
                _KeyboardProxy.SetSuffix(suffix);
                res = true;
            }

            return res;
        }

        /// <summary>
        /// Unlike the setters, reading works in any state.
        /// </summary>
        internal List<VirtualKeyCode> GetPrefix()
        {
            return _KeyboardProxy.GetPrefix();
        }

        internal Boolean IsRun()
        {
            return _KeyboardProxy.IsProxyEnabled();
        }

        internal Boolean SetSymbolTimeout(Int32 timeout)
        {
            Boolean res = false;

            if (!_KeyboardProxy.IsProxyEnabled())
            {
                _KeyboardProxy.SetSymbolTimeout(timeout);
                res = true;
            }

            return res;
        }

        private void KeyboardKeyActionsHandler(Object sender, List<KeyboardKeyAction> actions)
        {
            String code = CodeKeyboardActionsToCodeString(actions);

             // Without subscribers the decoded code is dropped; the check avoids invoking a null
             // event.
             if (KeyboardScannerStringCodeEvent != null)
             {
                 KeyboardScannerStringCodeEvent(this, code);
             }
        }

        private String CodeKeyboardActionsToCodeString(List<KeyboardKeyAction> actions)
        {
            KeyboardChars kbd_chars = new KeyboardChars();

            // Caps Lock is sampled when the batch is converted, not when each key was pressed. A
            // fresh KeyboardChars per batch keeps state from carrying over between codes.
            Boolean caps_lock_state = Control.IsKeyLocked(System.Windows.Forms.Keys.CapsLock);
            kbd_chars.SetCapsLockState(caps_lock_state);
            kbd_chars.SetKeyboardActions(actions);

            String code = kbd_chars.GetString();

            return code;
        }
    }
}
