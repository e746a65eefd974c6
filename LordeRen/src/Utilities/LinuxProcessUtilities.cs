/*
 * Converts the argument list and a snapshot of the current environment into null-terminated arrays
 * of NUL-terminated UTF-8 strings in unmanaged memory. It passes these, with a process id, to a
 * native function in a shared library and returns that function's int result.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using LorroRo.Logging;

namespace LordeRen.Utilities
{
    [SupportedOSPlatform("linux")]
    public static unsafe class LinuxProcessUtilities
    {
        private static Logger _logger { get { return Entrypoint.Logger; } }

        /// <summary>
        /// Declares the native entry point with the cdecl calling convention.
        /// </summary>
        [UnmanagedCallConv(CallConvs = new[] { typeof(System.Runtime.CompilerServices.CallConvCdecl) })]
        [DllImport("LinuxNativeUpdateHandoff.so", EntryPoint = "wait_handoff_execve", ExactSpelling = true)]
        static extern unsafe int NativeUpdateHandoff(byte** argv, byte** envPtr, int pid);

        public static unsafe int NativeUpdateHandoffExecve(string[] argv, int pid)
        {
            // The first argument must be the path, so an empty array is rejected before anything
            // is allocated.
            if (argv.Length == 0)
            {
                throw new ArgumentException("Command line arguments cannot be empty! (They must start with the path.)", nameof(argv));
            }
            _logger.Log("INFO", "Target command to `execve()`: " + string.Join(' ', argv));
            System.Collections.IDictionary source = Environment.GetEnvironmentVariables();
            string[] env = new string[source.Count];
            int i = 0;
            foreach (System.Collections.DictionaryEntry kvp in source)
            {
                // Each environment entry is formatted as KEY=VALUE.
                env[i] = $"{kvp.Key}={kvp.Value}";
                i++;
            }
            byte** utf8Argv = StringArrayToUtf8Array(argv);
            byte** utf8Env = StringArrayToUtf8Array(env);
            return NativeUpdateHandoff(utf8Argv, utf8Env, pid);
        }

        private static unsafe byte* StringToUtf8(string s)
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(s);
            int utf8Length = bytes.Length;
            // One extra byte is reserved for the terminating NUL. The checked arithmetic throws
            // OverflowException instead of allocating a wrapped-around size.
            byte* utf8Ptr = (byte*)Marshal.AllocHGlobal(checked(utf8Length + 1));
            // An empty string pins no bytes and copies none, leaving only the terminating NUL.
            fixed (byte* byteSrc = bytes)
            {
                System.Runtime.CompilerServices.Unsafe.CopyBlock(utf8Ptr, byteSrc, (uint)utf8Length);
                utf8Ptr[bytes.Length] = 0;

                return utf8Ptr;
            }
        }

        private static unsafe byte** StringArrayToUtf8Array(string[] array)
        {
            // Sized for one pointer per string plus a final null slot. For example, 2 strings with
            // 8-byte pointers give 24 bytes.
            byte** utf8PtrArray = (byte**)Marshal.AllocHGlobal(checked(nuint.Size * (array.Length + 1)));
            for (int i = 0; i < array.Length; i++)
            {
                byte* utf8Ptr = StringToUtf8(array[i]);
                utf8PtrArray[i] = utf8Ptr;
            }
            utf8PtrArray[array.Length] = null;

            return utf8PtrArray;
        }
    }
}
