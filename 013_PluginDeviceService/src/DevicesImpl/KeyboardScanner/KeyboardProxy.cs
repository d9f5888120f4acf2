using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Plugin.DeviceService.WindowsInput;

namespace Plugin.DeviceService.DevicesImpl.KeyboardScanner
{
    /// <summary>
    /// Catches the keys a keyboard scanner types between its prefix and suffix through a
    /// low-level keyboard hook: key-downs more than the symbol timeout apart start over; once the
    /// key-downs begin with the prefix and end with the suffix, the actions after the prefix (the
    /// suffix cut off) are raised.
    /// </summary>
    internal class KeyboardProxy
    {
        public delegate void ReceivedKeyboardKeyActionsDelegate(Object sender, List<KeyboardKeyAction> actions);
        public event ReceivedKeyboardKeyActionsDelegate ReceivedKeyboardKeyActionsEvent;

        private const Int32 WH_KEYBOARD_LL = 13;

        private delegate IntPtr LowLevelKeyboardProc(Int32 nCode, IntPtr wParam, IntPtr lParam);

        [StructLayout(LayoutKind.Sequential)]
        private struct KBDLLHOOKSTRUCT
        {
            public UInt32 vkCode;
            public UInt32 scanCode;
            public UInt32 flags;
            public UInt32 time;
            public IntPtr dwExtraInfo;
        }

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(Int32 idHook, LowLevelKeyboardProc lpfn, IntPtr hMod, UInt32 dwThreadId);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern Boolean UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, Int32 nCode, IntPtr wParam, IntPtr lParam);

        private List<VirtualKeyCode> _Prefix = new List<VirtualKeyCode>();
        private List<VirtualKeyCode> _Suffix = new List<VirtualKeyCode>();
        private Int32 _SymbolTimeout;
        private Boolean _Enabled;
        private IntPtr _Hook = IntPtr.Zero;
        private LowLevelKeyboardProc _Proc;
        private List<KeyboardKeyAction> _Actions = new List<KeyboardKeyAction>();
        private List<VirtualKeyCode> _KeyDowns = new List<VirtualKeyCode>();
        private Int32 _LastKeyDown;

        public Boolean IsProxyEnabled()
        {
            return _Enabled;
        }

        public void Start()
        {
            _Proc = HookProc;
            _Hook = SetWindowsHookEx(WH_KEYBOARD_LL, _Proc, IntPtr.Zero, 0);
            if (_Hook == IntPtr.Zero)
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            _Enabled = true;
        }

        public void Stop()
        {
            if (_Hook != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_Hook);
                _Hook = IntPtr.Zero;
            }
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

        private IntPtr HookProc(Int32 nCode, IntPtr wParam, IntPtr lParam)
        {
            if (nCode >= 0)
            {
                KBDLLHOOKSTRUCT key = (KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(KBDLLHOOKSTRUCT));
                KeyboardKeyAction action = new KeyboardKeyAction { Code = (VirtualKeyCode)key.vkCode, Action = (KeyActions)wParam.ToInt32() };
                Boolean key_down = action.Action == KeyActions.WM_KEYDOWN || action.Action == KeyActions.WM_SYSKEYDOWN;
                Boolean shift = action.Code == VirtualKeyCode.LSHIFT || action.Code == VirtualKeyCode.RSHIFT;
                if (key_down && !shift)
                {
                    if (_KeyDowns.Count > 0 && Environment.TickCount - _LastKeyDown > _SymbolTimeout)
                    {
                        _KeyDowns.Clear();
                        _Actions.Clear();
                    }
                    _LastKeyDown = Environment.TickCount;
                    _KeyDowns.Add(action.Code);
                    _Actions.Add(action);
                    Int32 n = Math.Min(_KeyDowns.Count, _Prefix.Count);
                    if (_KeyDowns.GetRange(0, n).SequenceEqual(_Prefix.GetRange(0, n)) == false)
                    {
                        _KeyDowns.Clear();
                        _Actions.Clear();
                    }
                    else if (_Suffix.Count > 0 && _KeyDowns.Count >= _Prefix.Count + _Suffix.Count
                        && _KeyDowns.GetRange(_KeyDowns.Count - _Suffix.Count, _Suffix.Count).SequenceEqual(_Suffix))
                    {
                        List<KeyboardKeyAction> code = _Actions.GetRange(0, _Actions.Count);
                        for (Int32 downs = 0; downs < _Prefix.Count; )
                        {
                            if (code[0].Action == KeyActions.WM_KEYDOWN || code[0].Action == KeyActions.WM_SYSKEYDOWN)
                            {
                                downs += code[0].Code == VirtualKeyCode.LSHIFT || code[0].Code == VirtualKeyCode.RSHIFT ? 0 : 1;
                            }
                            code.RemoveAt(0);
                        }
                        _KeyDowns.Clear();
                        _Actions.Clear();
                        if (ReceivedKeyboardKeyActionsEvent != null)
                        {
                            ReceivedKeyboardKeyActionsEvent(this, KeyboardActionsStrings.ExtractCodeKeyActions(code, _Suffix));
                        }
                    }
                }
                else if (_KeyDowns.Count > 0)
                {
                    _Actions.Add(action);
                }
            }
            return CallNextHookEx(_Hook, nCode, wParam, lParam);
        }
    }

    /// <summary>
    /// Turns caught key actions into the text they type (US layout): Shift held or Caps Lock on
    /// gives capitals, Shift gives the upper sign of digit and punctuation keys.
    /// </summary>
    internal class KeyboardChars
    {
        private const String Lower = "0123456789;=,-./`[\\]'";
        private const String Upper = ")!@#$%^&*(:+<_>?~{|}\"";
        private static readonly UInt16[] Keys = { 0x30, 0x31, 0x32, 0x33, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0xBA, 0xBB, 0xBC, 0xBD, 0xBE, 0xBF, 0xC0, 0xDB, 0xDC, 0xDD, 0xDE };

        private Boolean _CapsLock;
        private List<KeyboardKeyAction> _Actions = new List<KeyboardKeyAction>();

        public void SetCapsLockState(Boolean capsLock)
        {
            _CapsLock = capsLock;
        }

        public void SetKeyboardActions(List<KeyboardKeyAction> actions)
        {
            _Actions = actions;
        }

        public String GetString()
        {
            StringBuilder text = new StringBuilder();
            Boolean shift = false;
            foreach (KeyboardKeyAction action in _Actions)
            {
                Boolean key_down = action.Action == KeyActions.WM_KEYDOWN || action.Action == KeyActions.WM_SYSKEYDOWN;
                UInt16 code = (UInt16)action.Code;
                if (action.Code == VirtualKeyCode.LSHIFT || action.Code == VirtualKeyCode.RSHIFT)
                {
                    shift = key_down;
                    continue;
                }
                if (!key_down)
                {
                    continue;
                }
                if (code >= 0x41 && code <= 0x5A)
                {
                    text.Append(shift != _CapsLock ? (Char)code : Char.ToLowerInvariant((Char)code));
                }
                else if (code >= 0x60 && code <= 0x69)
                {
                    text.Append((Char)('0' + code - 0x60));
                }
                else if (code == 0x20)
                {
                    text.Append(' ');
                }
                else if (Array.IndexOf(Keys, code) >= 0)
                {
                    text.Append((shift ? Upper : Lower)[Array.IndexOf(Keys, code)]);
                }
            }
            return text.ToString();
        }
    }
}
