/*
 * Declares the user32 calls and struct layouts used to send text messages to window handles and to
 * query a combo box's parts.
 */
namespace RobotStudio.UI.Rapid.Controls
{
    using System;
    using System.Runtime.InteropServices;
    static class Win32
    {
        /// <summary>
        /// The edit-control message that sets the grey hint text. Pass it to SendMessage with the
        /// text as the string lParam.
        /// </summary>
        public const int EM_SETCUEBANNER = 0x1501;
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        public static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, [MarshalAs(UnmanagedType.LPWStr)] string lParam);
        [DllImport("user32.dll")]
        public static extern bool GetComboBoxInfo(IntPtr hwnd, ref COMBOBOXINFO pcbi);

        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }
        /// <summary>
        /// Set cbSize to this struct's size before calling GetComboBoxInfo. hwndItem then holds the
        /// combo box's edit control.
        /// </summary>
        public struct COMBOBOXINFO
        {
            public int cbSize;
            public RECT rcItem;
            public RECT rcButton;
            public int stateButton;
            public IntPtr hwndCombo;
            public IntPtr hwndItem;
            public IntPtr hwndList;
        }
    }
}
