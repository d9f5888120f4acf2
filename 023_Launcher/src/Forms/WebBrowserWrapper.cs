/*
 * Extends the WinForms web browser control with its own keyboard handling and a zoom call into the
 * native browser object. PreProcessMessage matches each incoming key message against a fixed list
 * of combinations through HotKeysCheck. Editing and navigation keys are passed to the base control
 * with browser shortcuts briefly switched on. PrintScreen combinations are turned into a
 * PreviewKeyDown event, and Alt+F4 or Escape invoke CloseHandler. AttachInterfaces and
 * DetachInterfaces keep a typed COM reference to the native browser, and Zoom uses that reference
 * while it is set.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace Launcher.Forms
{
    public class WebBrowserWrapper : WebBrowser
    {
        // ReSharper disable InconsistentNaming
        private const int WM_KEYDOWN = 256;
        /// <summary>
        /// Win32 keyboard message ids (256 and 257 for plain keys, 260 and 261 while Alt is held).
        /// HotKeysCheck picks the Alt pair only when the combination it is checking includes
        /// Keys.Menu.
        /// </summary>
        private const int WM_KEYUP = 257;
        private const int WM_SYSKEYDOWN = 260;
        private const int WM_SYSKEYUP = 261;

        /// <summary>
        /// Raised with this control as sender and null event args on Alt+F4 or Escape; if it is
        /// null those keys are still consumed and nothing else happens.
        /// </summary>
        public EventHandler CloseHandler;
        /// <summary>
        /// Hides the base Version; the constructor reads the base value once and stores it here.
        /// </summary>
        public new Version Version { get; private set; }

        /// <summary>
        /// Set in AttachInterfaces once the ActiveX object exists and cleared in DetachInterfaces,
        /// so it is null outside that window; Zoom checks for this.
        /// </summary>
        private IWebBrowser2 axIWebBrowser2;

        /// <summary>
        /// Declared as a COM import with no explicit InterfaceType, so the runtime treats it as
        /// dual and maps calls by member order; reordering, adding or removing members shifts the
        /// slots that ExecWB and the rest resolve to.
        /// </summary>
        [ComImport, Guid("D30C1661-CDAF-11d0-8A3E-00C04FC9E26E"), TypeLibType(TypeLibTypeFlags.FOleAutomation | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FHidden)]
        public interface IWebBrowser2
        {
            [DispId(100)]
            void GoBack();

            [DispId(0x65)]
            void GoForward();

            [DispId(0x66)]
            void GoHome();

            [DispId(0x67)]
            void GoSearch();

            [DispId(0x68)]
            void Navigate([In] string Url, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);

            [DispId(-550)]
            void Refresh();

            [DispId(0x69)]
            void Refresh2([In] ref object level);

            [DispId(0x6a)]
            void Stop();

            [DispId(200)]
            object Application { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(0xc9)]
            object Parent { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(0xca)]
            object Container { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(0xcb)]
            object Document { [return: MarshalAs(UnmanagedType.IDispatch)] get; }
            [DispId(0xcc)]
            bool TopLevelContainer { get; }
            [DispId(0xcd)]
            string Type { get; }
            [DispId(0xce)]
            int Left { get; set; }
            [DispId(0xcf)]
            int Top { get; set; }
            [DispId(0xd0)]
            int Width { get; set; }
            [DispId(0xd1)]
            int Height { get; set; }
            [DispId(210)]
            string LocationName { get; }
            [DispId(0xd3)]
            string LocationURL { get; }
            [DispId(0xd4)]
            bool Busy { get; }
            [DispId(300)]
            void Quit();
            [DispId(0x12d)]
            void ClientToWindow(out int pcx, out int pcy);
            [DispId(0x12e)]
            void PutProperty([In] string property, [In] object vtValue);
            [DispId(0x12f)]
            object GetProperty([In] string property);
            [DispId(0)]
            string Name { get; }
            [DispId(-515)]
            int HWND { get; }
            [DispId(400)]
            string FullName { get; }
            [DispId(0x191)]
            string Path { get; }
            [DispId(0x192)]
            bool Visible { get; set; }
            [DispId(0x193)]
            bool StatusBar { get; set; }
            [DispId(0x194)]
            string StatusText { get; set; }
            [DispId(0x195)]
            int ToolBar { get; set; }
            [DispId(0x196)]
            bool MenuBar { get; set; }
            [DispId(0x197)]
            bool FullScreen { get; set; }
            [DispId(500)]
            void Navigate2([In] ref object URL, [In] ref object flags, [In] ref object targetFrameName, [In] ref object postData, [In] ref object headers);
            [DispId(0x1f5)]
            OLECMDF QueryStatusWB([In] OLECMDID cmdID);
            /// <summary>
            /// The only member this class calls, from Zoom; pvaOut is passed as IntPtr.Zero because
            /// no result is read back.
            /// </summary>
            [DispId(0x1f6)]
            void ExecWB([In] OLECMDID cmdID, [In] OLECMDEXECOPT cmdexecopt, ref object pvaIn, IntPtr pvaOut);
            [DispId(0x1f7)]
            void ShowBrowserBar([In] ref object pvaClsid, [In] ref object pvarShow, [In] ref object pvarSize);
            [DispId(-525)]
            WebBrowserReadyState ReadyState { get; }
            [DispId(550)]
            bool Offline { get; set; }
            [DispId(0x227)]
            bool Silent { get; set; }
            [DispId(0x228)]
            bool RegisterAsBrowser { get; set; }
            [DispId(0x229)]
            bool RegisterAsDropTarget { get; set; }
            [DispId(0x22a)]
            bool TheaterMode { get; set; }
            [DispId(0x22b)]
            bool AddressBar { get; set; }
            [DispId(0x22c)]
            bool Resizable { get; set; }
        }

        /// <summary>
        /// Members take the implicit values 0 to 3 in the order shown, and ExecWB sends that number
        /// to the native side, so the order must stay as it is.
        /// </summary>
        public enum OLECMDEXECOPT
        {
            OLECMDEXECOPT_DODEFAULT,
            OLECMDEXECOPT_PROMPTUSER,
            OLECMDEXECOPT_DONTPROMPTUSER,
            OLECMDEXECOPT_SHOWHELP
        }

        public enum OLECMDF
        {
            OLECMDF_SUPPORTED = 1,
        }

        /// <summary>
        /// Only the zoom command ids are declared; ExecWB passes their numeric values unchanged.
        /// </summary>
        public enum OLECMDID
        {
            OLECMDID_OPTICAL_ZOOM = 63,
            OLECMDID_OPTICAL_GETZOOMRANGE = 64,
        }

        public WebBrowserWrapper()
        {
            Version = base.Version;
        }

        /// <summary>
        /// Splits checkKeys into required modifiers (Menu for Alt, ControlKey, ShiftKey) and one
        /// main key. It returns true when the message is the matching key message, its key code
        /// equals the main key, and the held modifiers match the required ones exactly.
        /// </summary>
        private bool HotKeysCheck(Message msg, params Keys[] checkKeys)
        {
            bool checkAlt = (ModifierKeys & Keys.Alt) == Keys.Alt;
            bool checkCtrl = (ModifierKeys & Keys.Control) == Keys.Control;
            bool checkShift = (ModifierKeys & Keys.Shift) == Keys.Shift;

            bool alt = false;
            bool ctrl = false;
            bool shift = false;
            Keys key = Keys.None;

            // A non-modifier key overwrites key, so the last one in the list wins; (ControlKey, C)
            // yields ctrl = true and key = C.
            foreach (Keys checkKey in checkKeys)
            {
                switch (checkKey)
                {
                    case Keys.Menu:
                        alt = true;
                        break;
                    case Keys.ControlKey:
                        ctrl = true;
                        break;
                    case Keys.ShiftKey:
                        shift = true;
                        break;
                    default:
                        key = checkKey;
                        break;
                }
            }

            int keydown;
            int keyup;
            // With Alt held, Windows delivers key presses as system key messages, so an Alt
            // combination is matched against 260 and 261 and not 256 and 257.
            if (alt)
            {
                keydown = WM_SYSKEYDOWN;
                keyup = WM_SYSKEYUP;
            }
            else
            {
                keydown = WM_KEYDOWN;
                keyup = WM_KEYUP;
            }

            // Key-up messages count only when their key code is Delete or Snapshot; for every
            // other key only the key-down message can match, and the key code is still compared
            // with key below.
            if (msg.Msg == keydown || (msg.Msg == keyup && (msg.WParam == (IntPtr)Keys.Delete || msg.WParam == (IntPtr)Keys.Snapshot)))
            {
                // Extra modifiers reject the match: with Ctrl+Shift held, a check for (ControlKey,
                // C) fails because shift is false while checkShift is true.
                if (alt == checkAlt && ctrl == checkCtrl && shift == checkShift && msg.WParam == (IntPtr)key)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Switches browser shortcuts on only around the base call, so the base control acts on
        /// this one message, and then switches them off again.
        /// </summary>
        private bool preProcessMessageWrapper(ref Message msg)
        {
            WebBrowserShortcutsEnabled = true;
            bool retval = base.PreProcessMessage(ref msg);
            WebBrowserShortcutsEnabled = false;
            return retval;
        }

        /// <summary>
        /// Builds a Keys value from the message key code and the current modifiers, raises
        /// PreviewKeyDown with it, and returns true so the base control does not process the
        /// message.
        /// </summary>
        private bool preProcessMessageWrapperPrtSc(ref Message msg)
        {
            Keys checkKeyDowns = Keys.None;

            if ((ModifierKeys & Keys.Alt) == Keys.Alt)
            {
                checkKeyDowns |= Keys.Alt;
            }

            if ((ModifierKeys & Keys.Control) == Keys.Control)
            {
                checkKeyDowns |= Keys.Control;
            }

            if ((ModifierKeys & Keys.Shift) == Keys.Shift)
            {
                checkKeyDowns |= Keys.Shift;
            }

            // For Ctrl+PrintScreen this gives Keys.Snapshot | Keys.Control.
            var e = new PreviewKeyDownEventArgs(((Keys)(int)msg.WParam) | checkKeyDowns);

            OnPreviewKeyDown(e);

            return true;
        }

        /// <summary>
        /// Checks run top to bottom and the first match returns. A message that matches none falls
        /// through to base processing with browser shortcuts off.
        /// </summary>
        public override bool PreProcessMessage(ref Message msg)
        {
            try
            {
                // Дополняем базовую реализацию обработкой горячих клавиш Tab Shift+Tab
                if (HotKeysCheck(msg, Keys.Tab))
                {
                    return preProcessMessageWrapper(ref msg);
                }

                // Дополняем базовую реализацию обработкой горячих клавиш PrintSc Alt+PrintSc Ctrl+PrintSc Shift+PrintSc Ctrl+Alt+PrintSc
                if (HotKeysCheck(msg, Keys.Snapshot) || HotKeysCheck(msg, Keys.ControlKey, Keys.Snapshot) || HotKeysCheck(msg, Keys.Menu, Keys.Snapshot) || HotKeysCheck(msg, Keys.ShiftKey, Keys.Snapshot) || HotKeysCheck(msg, Keys.ControlKey, Keys.Menu, Keys.Snapshot) || HotKeysCheck(msg, Keys.ControlKey, Keys.ShiftKey, Keys.Snapshot) || HotKeysCheck(msg, Keys.ShiftKey, Keys.Menu, Keys.Snapshot) || HotKeysCheck(msg, Keys.ControlKey, Keys.ShiftKey, Keys.Menu, Keys.Snapshot))
                {
                    // The eight checks above cover PrintScreen with every set of Ctrl, Alt and
                    // Shift, each one matched exactly.
                    return preProcessMessageWrapperPrtSc(ref msg);
                }

                // Дополняем базовую реализацию обработкой горячих клавиш Delete
                if (HotKeysCheck(msg, Keys.Delete))
                {
                    return preProcessMessageWrapper(ref msg);
                }

                // Дополняем базовую реализацию обработкой горячих клавиш копирования/вставки в/из буфера обмена Ctrl+C Ctrl+V Ctrl+Y Shift+Insert Ctrl+A Ctrl+X Ctrl+Z
                if (HotKeysCheck(msg, Keys.ControlKey, Keys.C))
                {
                    return preProcessMessageWrapper(ref msg);
                }
                if (HotKeysCheck(msg, Keys.ControlKey, Keys.V) || HotKeysCheck(msg, Keys.ShiftKey, Keys.Insert))
                {
                    return preProcessMessageWrapper(ref msg);
                }
                if (HotKeysCheck(msg, Keys.ControlKey, Keys.A))
                {
                    return preProcessMessageWrapper(ref msg);
                }
                if (HotKeysCheck(msg, Keys.ControlKey, Keys.X))
                {
                    return preProcessMessageWrapper(ref msg);
                }
                if (HotKeysCheck(msg, Keys.ControlKey, Keys.Z))
                {
                    return preProcessMessageWrapper(ref msg);
                }
                if (HotKeysCheck(msg, Keys.ControlKey, Keys.Y))
                {
                    return preProcessMessageWrapper(ref msg);
                }

                // Дополняем базовую реализацию обработкой горячих клавиш закрытия программы ALT+F4 и ESC
                if (HotKeysCheck(msg, Keys.Menu, Keys.F4) || HotKeysCheck(msg, Keys.Escape))
                {
                    // Both keys return true whether or not a handler is attached, so the base
                    // control does not receive them.
                    if (CloseHandler != null)
                        CloseHandler(this, null);
                    return true;
                }

                // Shortcuts are reset before the base call, so keys not listed above go through
                // the base control with browser shortcuts off.
                WebBrowserShortcutsEnabled = false;
                return base.PreProcessMessage(ref msg);
            }
            catch (Exception ex)
            {
                // Shortcuts are reset here as well, in case an exception interrupted a wrapper
                // call while they were switched on.
                WebBrowserShortcutsEnabled = false;
                Lib.Log.WriteError("Hot keys handler error: " + ex.ToString());
                return false;
            }
        }

        protected override void AttachInterfaces(object nativeActiveXObject)
        {
            base.AttachInterfaces(nativeActiveXObject);
            // The cast needs the native object to expose the interface declared above; if it does
            // not, InvalidCastException is thrown from here.
            axIWebBrowser2 = (IWebBrowser2)nativeActiveXObject;
        }

        protected override void DetachInterfaces()
        {
            base.DetachInterfaces();
            axIWebBrowser2 = null;
        }

        /// <summary>
        /// Sends the optical zoom command to the native browser with factor boxed as the input
        /// value. It does nothing if the interface is not attached, and exceptions from the COM
        /// call are logged, not rethrown.
        /// </summary>
        public void Zoom(int factor)
        {
            object factorObj = factor;
            try
            {
                Lib.Log.WriteError("WebBrowserWrapper.Zoom: " + factor);
                if (axIWebBrowser2 != null)
                {
                    axIWebBrowser2.ExecWB(OLECMDID.OLECMDID_OPTICAL_ZOOM, OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref factorObj, IntPtr.Zero);
                }
            }
            catch (Exception ex)
            {
                Lib.Log.WriteError(ex.ToString());
            }
        }
    }
}
