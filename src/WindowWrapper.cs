/*
 * Lets a raw window handle act as a WinForms owner window by exposing it through IWin32Window.
 */
using Microsoft.Win32;
using System;

namespace SydeRio
{
    public class WindowWrapper : System.Windows.Forms.IWin32Window
    {
        private IntPtr _hwnd;
        public WindowWrapper(IntPtr handle)
        {
            _hwnd = handle;
        }
        public IntPtr Handle => _hwnd;
    }
}
