using System;
using System.Collections.Generic;

namespace Plugin.DeviceService.DevicesImpl.KeyboardScanner
{
    /// <summary>
    /// Walks the key actions from the end, dropping the suffix keys and keeping everything before
    /// it in original order.
    /// </summary>
    class KeyboardActionsStrings
    {
        /// <summary>
        /// Метод, отрезающий суффикс из последовательности кнопок.
        /// </summary>
        /// <param name="Codes">последовательность кнопок</param>
        /// <param name="Suffix">суффикс</param>
        /// <returns>строки без суффикса</returns>
        public static List<KeyboardKeyAction> ExtractCodeKeyActions(List<KeyboardKeyAction> Codes, 
            List<WindowsInput.VirtualKeyCode> Suffix)
        {
            List<KeyboardKeyAction> TempCodeActions = new List<KeyboardKeyAction>();      //временный список
            // An empty suffix would make Suffix[j] read index -1 and throw on the first key-down.
            int j = Suffix.Count - 1;
            Boolean SuffixIsOver = false;
            for (int i = Codes.Count - 1; i >= 0; i--)
            {
                //Не пропускаем клавиши схифта, т.к. они могут относиться к реальным символам
                if (Codes[i].Code != WindowsInput.VirtualKeyCode.LSHIFT &&
                    Codes[i].Code != WindowsInput.VirtualKeyCode.RSHIFT)
                {
                    //Суффикс сверяем только по нажатиям клавиш
                    if (Codes[i].Action == KeyActions.WM_KEYDOWN
                        || Codes[i].Action == KeyActions.WM_SYSKEYDOWN)
                    {
                        //Если мы закисили суффикс, то все дальше слева - это строка
                        if (SuffixIsOver) TempCodeActions.Add(Codes[i]);
                        else
                        {
                            // Key-downs that do not match the expected suffix key are dropped, not
                            // kept, while the suffix is still being matched.
                            if (Codes[i].Code != Suffix[j])
                            {
                                //если суффикс не успел закончится а этот код потерялся
                                continue;
                            }
                            // Index 0 is the first suffix key; once matched, every earlier
                            // key-down belongs to the code.
                            if (j == 0)
                            {
                                //если нашли все
                                SuffixIsOver = true;
                                // Key-up and Shift actions are kept regardless of suffix matching,
                                // because Shift may belong to real characters. Example: suffix
                                // [ENTER] with key-downs A, B, ENTER yields A and B.
                                continue;
                            }
                            else j--;
                        }
                    }
                    else TempCodeActions.Add(Codes[i]);
                }
                else TempCodeActions.Add(Codes[i]);
            }

            //разворачиваем коды в обратном направлении
            TempCodeActions.Reverse();

            return TempCodeActions;
        }
    }
}
