using System;
using System.Runtime.InteropServices;
using RobotStudio.UI.Rapid.Controls;
using Xunit;

public class Win32Tests
{
    [Fact]
    public void ComboBoxInfoHasTheNativeLayout()
    {
        // DWORD cbSize, two RECTs, DWORD stateButton, then three window handles.
        Assert.Equal(4 + 16 + 16 + 4 + 3 * IntPtr.Size, Marshal.SizeOf<Win32.COMBOBOXINFO>());
    }
}
