/*
 * Wraps the shell's command-line splitter so one command-line string becomes an argument array
 * under Windows parsing rules, and declares a window-message callback type.
 */
namespace Microsoft.Shell
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Skips the runtime's security stack walk on each call into these native functions.
    /// </summary>
    [System.Security.SuppressUnmanagedCodeSecurity()]
    internal static class NativeMethods
    {
        [DllImport("shell32.dll", EntryPoint="CommandLineToArgvW", CharSet=CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        [DllImport("kernel32.dll", EntryPoint="LocalFree", SetLastError=true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        public static string[] CommandLineToArgvW(string cmdLine)
        {
            IntPtr argvBlock = IntPtr.Zero;
            try
            {
                int num;
                argvBlock = _CommandLineToArgvW(cmdLine, out num);
                if (argvBlock == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }
                string[] arguments = new string[num];
                for (int i = 0; i < num; i++)
                {
                    // The block begins with num string pointers; entry i sits at i times the
                    // pointer size, e.g. offset 16 for i = 2 in a 64-bit process.
                    IntPtr argumentPtr = Marshal.ReadIntPtr(argvBlock, i * Marshal.SizeOf(typeof(IntPtr)));
                    arguments[i] = Marshal.PtrToStringUni(argumentPtr);
                }
                return arguments;
            }
            finally
            {
                // Runs even when reading an argument throws.
                _LocalFree(argvBlock);
            }
        }

        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
