using System;
using Json;

namespace ExtSystems
{
    /// <summary>
    /// The numeric values are sent to clients as ActionTypeID, so existing numbers must not change.
    /// </summary>
    public enum ActionType
    {
        Unknown = 0,
        ShowOnTopOnce = 1,
        ShowOnTopAlways = 2,
        PressESC = 3,
        PressButton = 4
    }

    [Flags]
    public enum SetWindowPosFlags : uint
    {
        SWP_ASYNCWINDOWPOS = 0x4000,
        SWP_DEFERERASE = 0x2000,
        SWP_DRAWFRAME = 0x0020,
        /// <summary>
        /// SWP_DRAWFRAME and SWP_FRAMECHANGED share 0x0020, as do SWP_NOOWNERZORDER and
        /// SWP_NOREPOSITION at 0x0200, so ToString shows only one name for each value.
        /// </summary>
        SWP_FRAMECHANGED = 0x0020,
        SWP_HIDEWINDOW = 0x0080,
        SWP_NOACTIVATE = 0x0010,
        SWP_NOCOPYBITS = 0x0100,
        SWP_NOMOVE = 0x0002,
        SWP_NOOWNERZORDER = 0x0200,
        SWP_NOREDRAW = 0x0008,
        SWP_NOREPOSITION = 0x0200,
        SWP_NOSENDCHANGING = 0x0400,
        SWP_NOSIZE = 0x0001,
        SWP_NOZORDER = 0x0004,
        SWP_SHOWWINDOW = 0x0040
    }

    public enum SpecialWindowHandles
    {
        /// <summary>
        /// These are the special insert-after handles for SetWindowPos; HWND_TOPMOST and
        /// HWND_NOTOPMOST are negative, so they need a signed conversion to IntPtr.
        /// </summary>
        HWND_TOP = 0,
        HWND_BOTTOM = 1,
        HWND_TOPMOST = -1,
        HWND_NOTOPMOST = -2
    }

    [Flags]
    enum SendMessageTimeoutFlags : uint
    {
        SMTO_NORMAL = 0x0,
        SMTO_BLOCK = 0x1,
        SMTO_ABORTIFHUNG = 0x2,
        SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
        SMTO_ERRORONEXIT = 0x20
    }        
}

namespace ExtSystems
{
    using System.Collections.Generic;

    /// <summary>
    /// A rule of Checker1C: the window it looks for and what it does with it. The path names a
    /// top-level window class, optionally "|" and a text its caption contains, then "->" and the
    /// class of each child window down to the one the action acts on.
    /// </summary>
    public class CheckerAction
    {
        const uint WM_KEYDOWN = 0x0100;
        const uint WM_KEYUP = 0x0101;
        const uint BM_CLICK = 0x00F5;
        const int VK_ESCAPE = 0x1B;

        public int Priority { get; private set; }
        public string PathForCheckedWindow { get; private set; }
        public ActionType ActionType { get; private set; }
        JsonObject additionalParams = new JsonObject();

        public CheckerAction(int priority, string pathForCheckedWindow, ActionType actionType)
        {
            Priority = priority;
            PathForCheckedWindow = pathForCheckedWindow;
            ActionType = actionType;
        }

        /// <summary>
        /// From a rule as a page registers it: Path, ActionTypeID, optional Priority and
        /// AdditionalParams (the fields GetAllKnownActions lists).
        /// </summary>
        public CheckerAction(JsonObject actionObject)
            : this(actionObject.ContainsKey("Priority") ? (int)((JsonNumber)actionObject["Priority"]).Value : 0,
                   actionObject["Path"].ToString(),
                   (ActionType)(int)((JsonNumber)actionObject["ActionTypeID"]).Value)
        {
            if (actionObject.ContainsKey("AdditionalParams"))
                additionalParams = (JsonObject)actionObject["AdditionalParams"];
        }

        public static bool IsValidJSON(JsonObject actionObject)
        {
            return actionObject != null
                && actionObject.ContainsKey("Path") && actionObject["Path"] is JsonString && actionObject["Path"].ToString() != ""
                && actionObject.ContainsKey("ActionTypeID") && actionObject["ActionTypeID"] is JsonNumber
                && Enum.IsDefined(typeof(ActionType), (int)((JsonNumber)actionObject["ActionTypeID"]).Value)
                && (int)((JsonNumber)actionObject["ActionTypeID"]).Value != (int)ActionType.Unknown
                && (!actionObject.ContainsKey("Priority") || actionObject["Priority"] is JsonNumber)
                && (!actionObject.ContainsKey("AdditionalParams") || actionObject["AdditionalParams"] is JsonObject);
        }

        public string AdditionalParamsAsString()
        {
            return JsonConvert.Serialize(additionalParams, false);
        }

        /// <summary>
        /// True when the top-level window hWnd leads down the path, and a ShowOnTopOnce rule has
        /// not yet raised a window of that process.
        /// </summary>
        public bool IsActionAllowed(IntPtr hWnd, Dictionary<uint, ProcessMetaData> processes)
        {
            if (FindTarget(hWnd) == IntPtr.Zero)
                return false;
            if (ActionType == ActionType.ShowOnTopOnce)
            {
                uint pid = WindowsHelper.GetProcessId(hWnd);
                return !(processes.ContainsKey(pid) && processes[pid].AlreadyDisplayedOnTop);
            }
            return true;
        }

        public void ExecuteAction(IntPtr hWnd, Dictionary<uint, ProcessMetaData> processes)
        {
            IntPtr target = FindTarget(hWnd);
            uint pid = WindowsHelper.GetProcessId(hWnd);
            if (!processes.ContainsKey(pid))
                processes[pid] = new ProcessMetaData(pid);
            ProcessMetaData data = processes[pid];
            data.LastRefreshDate = DateTime.UtcNow;

            const SetWindowPosFlags keep = SetWindowPosFlags.SWP_NOMOVE | SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_SHOWWINDOW;
            switch (ActionType)
            {
                case ActionType.ShowOnTopOnce:
                    WindowsHelper.SetWindowPos(target, new IntPtr((int)SpecialWindowHandles.HWND_TOPMOST), 0, 0, 0, 0, keep);
                    WindowsHelper.SetWindowPos(target, new IntPtr((int)SpecialWindowHandles.HWND_NOTOPMOST), 0, 0, 0, 0, keep);
                    data.AlreadyDisplayedOnTop = true;
                    break;
                case ActionType.ShowOnTopAlways:
                    WindowsHelper.SetWindowPos(target, new IntPtr((int)SpecialWindowHandles.HWND_TOPMOST), 0, 0, 0, 0, keep);
                    break;
                case ActionType.PressESC:
                    WindowsHelper.PostMessage(target, WM_KEYDOWN, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                    WindowsHelper.PostMessage(target, WM_KEYUP, new IntPtr(VK_ESCAPE), IntPtr.Zero);
                    break;
                case ActionType.PressButton:
                    WindowsHelper.PostMessage(target, BM_CLICK, IntPtr.Zero, IntPtr.Zero);
                    break;
            }
        }

        IntPtr FindTarget(IntPtr hWnd)
        {
            string[] path = PathForCheckedWindow.Split(new string[] { "->" }, StringSplitOptions.None);
            string[] top = path[0].Split('|');
            if (WindowsHelper.GetClassName(hWnd) != top[0])
                return IntPtr.Zero;
            if (top.Length > 1 && WindowsHelper.GetWindowText(hWnd).IndexOf(top[1]) < 0)
                return IntPtr.Zero;
            IntPtr current = hWnd;
            for (int i = 1; i < path.Length && current != IntPtr.Zero; i++)
                current = WindowsHelper.FindWindowEx(current, IntPtr.Zero, path[i], null);
            return current;
        }
    }

    /// <summary>
    /// Orders rules by Priority, the lowest number first.
    /// </summary>
    public class CheckerActionComparer : IComparer<CheckerAction>
    {
        public int Compare(CheckerAction x, CheckerAction y)
        {
            return x.Priority.CompareTo(y.Priority);
        }
    }
}
