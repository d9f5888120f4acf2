/*
 * Carries the data for one hot key press: the modifier flags, the key, and the screenshot type
 * matched to that combination. It is read-only after construction, and its constructor is internal
 * to the assembly.
 */
using System;
using System.Windows.Forms;

namespace NormeVio.Screenshot
{
    public class KeyPressedEventArgs : EventArgs
    {
        public ModifierKeys Modifier
        {
            get { return _modifier; }
        }

        public Keys Key
        {
            get { return _key; }
        }

        public ScreenTypes ScreenType
        {
            get { return _screenType; }
        }


        internal KeyPressedEventArgs(ModifierKeys modifier, Keys key, ScreenTypes screenType)
        {
            this._modifier = modifier;
            this._key = key;
            this._screenType = screenType;
        }

        private ModifierKeys _modifier;
        private Keys _key;
        private ScreenTypes _screenType;
    }
}
