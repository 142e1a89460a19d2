/*
 * Acts as a test pipe server that sends two commands to one client and then exits. It first
 * signals an optional named event, then creates a duplex message-mode named pipe and blocks until
 * a client connects. It then writes a "set" message carrying a variable assignment and a
 * "terminate" message, both as NUL-terminated UTF-16. The pipe handle is closed in a finally block
 * on every path, including an early return when no client connects.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Microsoft.Win32.SafeHandles;

// ReSharper disable InconsistentNaming

namespace PipeServer
{
    class Program
    {
        static void Main(string[] args)
        {
            SafeFileHandle handle = null;
            try
            {
                try
                {
                    // If another process created this event, setting it signals that the server
                    // has started; the event is set before the pipe exists.
                    EventWaitHandle wh = EventWaitHandle.OpenExisting(
                        "CodeRunner.Test.ServerStarted.Event");
                    wh.Set();
                }
                catch (WaitHandleCannotBeOpenedException)
                {
                    // Ignore - no event handle provided
                }

                // Message mode makes each WriteFile one message. 255 requests unlimited instances,
                // each buffer is 32768 chars × 2 bytes = 65536 bytes, and timeout 0 uses the
                // system default.
                handle = NativeMethods.CreateNamedPipe(
                    "\\\\.\\pipe\\coderunner$",
                    PipeAccess.Duplex,
                    PipeMode.TypeMessage | PipeMode.ReadModeMessage,
                    255,
                    32768 * Marshal.SizeOf(typeof(char)),
                    32768 * Marshal.SizeOf(typeof(char)),
                    0,
                    IntPtr.Zero);

                Console.WriteLine("Waiting for pipe client...");

                // This call blocks until a client process connects to the pipe
                var connected = NativeMethods.ConnectNamedPipe(handle, IntPtr.Zero)
                                || Marshal.GetLastWin32Error() == Error.PipeConnected;

                // ConnectNamedPipe returns false with error 535 if the client connected before the
                // call, so that case also counts as connected.
                if (!connected)
                {
                    Console.WriteLine("ERROR: Client did not connect.");
                    // The finally block still runs and closes the pipe.
                    return;
                }

                Console.WriteLine("Pipe client connected");

                // Gives "set\r\nCR_TEST_VARIABLE=abc\0": 26 chars, which is 52 bytes in UTF-16.
                var commandString = string.Format("set\r\n{0}={1}\0", "CR_TEST_VARIABLE", "abc");
                var command = Encoding.Unicode.GetBytes(commandString);

                Console.WriteLine("Setting CR_TEST_VARIABLE");
                int bytesWritten;
                // The whole array goes as one message, including its NUL; bytesWritten is not
                // checked.
                NativeMethods.WriteFile(handle, command, command.Length, out bytesWritten, IntPtr.Zero);

                // "terminate\0" is 10 chars, or 20 bytes, and is sent as a separate second
                // message.
                command = Encoding.Unicode.GetBytes("terminate\0");
                Console.WriteLine("Terminating pipe server");
                NativeMethods.WriteFile(handle, command, command.Length, out bytesWritten, IntPtr.Zero);

                Console.WriteLine("Pipe server exiting");
            }
            finally
            {
                // The handle is still null if anything throws before CreateNamedPipe returns.
                if (handle != null)
                    handle.Close();
            }
        }

        #region Private types

        class NativeMethods
        {
            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool SetNamedPipeHandleState(SafeFileHandle hPipe, ref PipeMode mode, IntPtr maxCollectionCount, IntPtr collectDataTimeout);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool WriteFile(SafeFileHandle hFile, byte[] buffer, int numberOfBytesToWrite, out int numberOfBytesWritten, IntPtr overlapped);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern SafeFileHandle CreateNamedPipe(string name, PipeAccess access, PipeMode mode, int maxInstances, int outBufferSize, int inBufferSize, int defaultTimeout, IntPtr securityDescriptor);

            [DllImport("kernel32.dll", SetLastError = true)]
            public static extern bool ConnectNamedPipe(SafeFileHandle hPipe, IntPtr overlapped);
        }
        
        /// <summary>
        /// Duplex (3) is Inbound | Outbound.
        /// </summary>
        enum PipeAccess : int
        {
            Inbound = 1,
            Outbound = 2,
            Duplex = 3
        }

        /// <summary>
        /// TypeMessage | ReadModeMessage gives 6; the zero members are the defaults that apply when
        /// those bits are absent.
        /// </summary>
        [Flags]
        enum PipeMode : int
        {
            // Read/write from the pipe in 'wait' mode (default)
            Wait = 0,
            // Read/write from the pipe in 'nowait' mode
            NoWait = 1,

            // Use byte read mode (default)
            ReadModeByte = 0,

            // Use message read mode
            ReadModeMessage = 2,

            // Message pipe, server writes as message (cannot be combined with TypeByte)
            TypeMessage = 4,

            // Byte pipe, data is written as a stream of bytes (cannot be combined with TypeMessage)
            TypeByte = 0
        }

        class Error
        {
            /// <summary>
            /// ConnectNamedPipe sets this error when a client attached before it was called.
            /// </summary>
            public const int PipeConnected = 535;
        }

        #endregion
    }
}
