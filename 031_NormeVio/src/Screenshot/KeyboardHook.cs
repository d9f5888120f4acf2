/*
 * Registers system-wide hot keys with the Win32 RegisterHotKey call on a hidden native window. The
 * hot key ID is (int)ScreenTypes, so each screenshot type holds one combination. The inner Window
 * receives WM_HOTKEY, maps the key and modifier back to a ScreenTypes through the static KeyToType
 * list, and raises its own event. The outer class then re-raises that event with itself as sender.
 * Dispose unregisters the IDs for all ScreenTypes values, clears the list and destroys the window.
 */
using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;


namespace NormeVio.Screenshot
{
    public class KeyboardHook : IDisposable
    {
        private bool disposed;

        public class KeyScreenType
        {
            public ModifierKeys modifier;
            public Keys key;
            public ScreenTypes screenType = ScreenTypes.None;
        }

        /// <summary>
        /// Static, so it is shared by all instances. One instance's Dispose clears the mappings
        /// registered through the others.
        /// </summary>
        private static List<KeyScreenType> KeyToType = new List<KeyScreenType>();

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        ~KeyboardHook()
        {
            this.Dispose(false);
        }

        private Window _window = new Window();

        public KeyboardHook()
        {
            // register the event of the inner native window.
            _window.KeyPressed += delegate (object sender, KeyPressedEventArgs args)
            {
                if (KeyPressed != null)
                    KeyPressed(this, args);
            };
        }

        /// <summary>
        /// Releases the combination with Windows only. The KeyToType entry for this type stays in
        /// the list.
        /// </summary>
        public bool UnregisterHotKey(ScreenTypes screenType)
        {
            return UnregisterHotKey(_window.Handle, (int)screenType);
        }

        public bool RegisterHotKey(ModifierKeys modifier, Keys key, ScreenTypes screenType)
        {
            // Registering a type again replaces its old combination both with Windows and in
            // KeyToType. The list is updated before the Win32 call, so the mapping remains even if
            // registration returns false.
            UnregisterHotKey(_window.Handle, (int)screenType);
            KeyToType.RemoveAll(x => x.screenType == screenType);
            KeyToType.Add(new KeyScreenType { key = key, modifier = modifier, screenType = screenType });

            return RegisterHotKey(_window.Handle, (int)screenType, (uint)modifier, (uint)key);
        }

        public event EventHandler<KeyPressedEventArgs> KeyPressed;

        private class Window : NativeWindow, IDisposable
        {
            private static int WM_HOTKEY = 0x0312;

            private bool disposed;

            public Window()
            {
                this.CreateHandle(new CreateParams { Caption = string.Empty });
            }

            ~Window()
            {
                this.Dispose(false);
            }

            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);

                if (m.Msg == WM_HOTKEY)
                {

                    // WM_HOTKEY packs the virtual key code in the high word of LParam and the
                    // modifier flags in the low word.
                    Keys key = (Keys)(((int)m.LParam >> 16) & 0xFFFF);
                    ModifierKeys modifier = (ModifierKeys)((uint)m.LParam & 0xFFFF);

                    if (KeyPressed != null)
                    {
                        // Takes the first entry matching both key and modifier. When nothing is
                        // subscribed, the lookup and the error log are both skipped.
                        KeyScreenType keyType = KeyToType.Find(x => x.key == key && x.modifier == modifier);
                        if (keyType != null && keyType.screenType != ScreenTypes.None)
                        {
                            KeyPressed(this, new KeyPressedEventArgs(modifier, key, keyType.screenType));
                        }
                        else
                        {
                            Lib.Log.WriteError("Не обнаружен подходящий тип скриншота!");
                        }
                    }

                }
            }
            public event EventHandler<KeyPressedEventArgs> KeyPressed;

            public void Dispose()
            {
                this.Dispose(true);
                GC.SuppressFinalize(this);
            }

            protected virtual void Dispose(bool disposing)
            {
                if (!this.disposed)
                {
                    // The handle is destroyed only on an explicit Dispose. The finalizer path just
                    // sets the flag.
                    if (disposing)
                    {
                        this.DestroyHandle();
                    }

                    this.disposed = true;
                }
            }
        }

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    // Calls unregister for every enum value, including values that were never
                    // registered, and ignores the results.
                    foreach (ScreenTypes type in Enum.GetValues(typeof(ScreenTypes)))
                    {
                        UnregisterHotKey(_window.Handle, (int)type);
                    }
                    KeyToType.Clear();
                    _window.Dispose();
                }

                this.disposed = true;
            }
        }
    }
}
