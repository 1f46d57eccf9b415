// Stand-in for the PC/SC wrapper (PCSC, PCSC.Exceptions, PCSC.Monitoring): only the members TeldaBex calls,
// over pcsc-lite's libpcsclite.so.1. DWORD and LONG are C long there (64-bit on x86_64/aarch64), so IntPtr.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using PCSC.Exceptions;

namespace PCSC
{
    public enum SCardScope
    {
        User = 0,
        Terminal = 1,
        System = 2
    }

    public interface ISCardContext : IDisposable
    {
        string[] GetReaders();
    }

    public class ContextFactory
    {
        public static ContextFactory Instance { get; } = new ContextFactory();

        public ISCardContext Establish(SCardScope scope)
        {
            return new SCardContext(scope);
        }
    }

    class SCardContext : ISCardContext
    {
        internal IntPtr Handle;

        public SCardContext(SCardScope scope)
        {
            Native.Check(Native.SCardEstablishContext((IntPtr)(int)scope, IntPtr.Zero, IntPtr.Zero, out Handle));
        }

        public string[] GetReaders()
        {
            var size = IntPtr.Zero;
            var rc = Native.SCardListReaders(Handle, null, null, ref size);
            if (Native.Code(rc) == Native.NoReaders)
            {
                return new string[0];
            }
            Native.Check(rc);
            var buffer = new byte[size.ToInt64()];
            Native.Check(Native.SCardListReaders(Handle, null, buffer, ref size));
            var names = new List<string>();
            int start = 0;
            for (int i = 0; i < buffer.Length; i++)
            {
                if (buffer[i] == 0)
                {
                    if (i > start)
                    {
                        names.Add(System.Text.Encoding.UTF8.GetString(buffer, start, i - start));
                    }
                    start = i + 1;
                }
            }
            return names.ToArray();
        }

        public void Dispose()
        {
            if (Handle != IntPtr.Zero)
            {
                Native.SCardReleaseContext(Handle);
                Handle = IntPtr.Zero;
            }
        }
    }

    static class Native
    {
        const string Lib = "libpcsclite.so.1";
        public const int Cancelled = unchecked((int)0x80100002);
        public const int Timeout = unchecked((int)0x8010000A);
        public const int NoService = unchecked((int)0x8010001D);
        public const int NoReaders = unchecked((int)0x8010002E);
        public const int StateChanged = 0x2, StatePresent = 0x20;

        [StructLayout(LayoutKind.Sequential)]
        public struct ReaderState
        {
            public IntPtr Reader;
            public IntPtr UserData;
            public IntPtr CurrentState;
            public IntPtr EventState;
            public IntPtr AtrLength;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
            public byte[] Atr;
        }

        [DllImport(Lib)]
        public static extern IntPtr SCardEstablishContext(IntPtr scope, IntPtr reserved1, IntPtr reserved2, out IntPtr context);
        [DllImport(Lib)]
        public static extern IntPtr SCardReleaseContext(IntPtr context);
        [DllImport(Lib)]
        public static extern IntPtr SCardListReaders(IntPtr context, string groups, byte[] readers, ref IntPtr length);
        [DllImport(Lib)]
        public static extern IntPtr SCardGetStatusChange(IntPtr context, IntPtr timeout, [In, Out] ReaderState[] states, IntPtr count);
        [DllImport(Lib)]
        public static extern IntPtr SCardCancel(IntPtr context);
        [DllImport(Lib)]
        static extern IntPtr pcsc_stringify_error(IntPtr code);

        public static int Code(IntPtr rc)
        {
            return unchecked((int)rc.ToInt64());
        }

        public static void Check(IntPtr rc)
        {
            var code = Code(rc);
            if (code == 0)
            {
                return;
            }
            var message = Marshal.PtrToStringAnsi(pcsc_stringify_error(rc));
            // Only the no-service code gets its own exception type in this stub. Every other
            // failure becomes a plain PCSCException, unlike pcsc-sharp, which maps many PC/SC
            // codes to their own PCSCException subclasses.
            if (code == NoService)
            {
                throw new NoServiceException(code, message);
            }
            throw new PCSCException(code, message);
        }
    }
}

namespace PCSC.Exceptions
{
    public class PCSCException : Exception
    {
        /// <summary>
        /// SCardError holds the raw PC/SC return code as an int in this stub, unlike pcsc-sharp,
        /// where this property has the SCardError enum type.
        /// </summary>
        public int SCardError { get; }

        public PCSCException(int error, string message) : base(message)
        {
            SCardError = error;
        }
    }

    public class NoServiceException : PCSCException
    {
        public NoServiceException(int error, string message) : base(error, message)
        {
        }
    }
}

namespace PCSC.Monitoring
{
    public class CardStatusEventArgs : EventArgs
    {
        public string ReaderName { get; }

        public CardStatusEventArgs(string readerName)
        {
            ReaderName = readerName;
        }
    }

    public delegate void CardInsertedEvent(object sender, CardStatusEventArgs e);
    public delegate void CardRemovedEvent(object sender, CardStatusEventArgs e);
    public delegate void MonitorExceptionEvent(object sender, PCSCException exception);

    /// <summary>
    /// This interface declares only the insert, remove and exception events. pcsc-sharp's
    /// ISCardMonitor also has Initialized and StatusChanged events. In this stub, the first poll
    /// raises no event at all: it only records each reader's state.
    /// </summary>
    public interface ISCardMonitor : IDisposable
    {
        event CardInsertedEvent CardInserted;
        event CardRemovedEvent CardRemoved;
        event MonitorExceptionEvent MonitorException;
        bool Monitoring { get; }
        void Start(string[] readerNames);
        void Cancel();
    }

    public class MonitorFactory
    {
        public static MonitorFactory Instance { get; } = new MonitorFactory();

        public ISCardMonitor Create(SCardScope scope)
        {
            return new SCardMonitor(scope);
        }
    }

    class SCardMonitor : ISCardMonitor
    {
        public event CardInsertedEvent CardInserted;
        public event CardRemovedEvent CardRemoved;
        public event MonitorExceptionEvent MonitorException;

        readonly SCardScope scope;
        SCardContext context;
        Thread thread;

        public SCardMonitor(SCardScope scope)
        {
            this.scope = scope;
        }

        public bool Monitoring => thread != null && thread.IsAlive;

        public void Start(string[] readerNames)
        {
            Cancel();
            context = new SCardContext(scope);
            var states = new Native.ReaderState[readerNames.Length];
            for (int i = 0; i < states.Length; i++)
            {
                states[i].Reader = Marshal.StringToHGlobalAnsi(readerNames[i]);
                states[i].Atr = new byte[33];
            }
            thread = new Thread(() => Watch(context, readerNames, states)) { IsBackground = true };
            thread.Start();
        }

        void Watch(SCardContext context, string[] names, Native.ReaderState[] states)
        {
            try
            {
                var timeout = (IntPtr)0;
                while (true)
                {
                    var rc = Native.SCardGetStatusChange(context.Handle, timeout, states, (IntPtr)states.Length);
                    var code = Native.Code(rc);
                    if (code == Native.Cancelled)
                    {
                        return;
                    }
                    if (code != Native.Timeout)
                    {
                        Native.Check(rc);
                    }
                    for (int i = 0; i < states.Length; i++)
                    {
                        var before = states[i].CurrentState.ToInt64();
                        var after = states[i].EventState.ToInt64();
                        if (timeout != IntPtr.Zero && (after & Native.StateChanged) != 0)
                        {
                            if ((before & Native.StatePresent) == 0 && (after & Native.StatePresent) != 0)
                            {
                                CardInserted?.Invoke(this, new CardStatusEventArgs(names[i]));
                            }
                            else if ((before & Native.StatePresent) != 0 && (after & Native.StatePresent) == 0)
                            {
                                CardRemoved?.Invoke(this, new CardStatusEventArgs(names[i]));
                            }
                        }
                        states[i].CurrentState = (IntPtr)(after & ~(long)Native.StateChanged);
                    }
                    // A second at a time, not INFINITE: Mono's Environment.Exit waits for a thread
                    // that stays inside a native call.
                    timeout = (IntPtr)1000;
                }
            }
            catch (PCSCException e)
            {
                MonitorException?.Invoke(this, e);
            }
            finally
            {
                foreach (var state in states)
                {
                    Marshal.FreeHGlobal(state.Reader);
                }
            }
        }

        public void Cancel()
        {
            while (Monitoring && Thread.CurrentThread != thread)
            {
                Native.SCardCancel(context.Handle);
                thread.Join(100);
            }
            thread = null;
            context?.Dispose();
            context = null;
        }

        public void Dispose()
        {
            Cancel();
        }
    }
}
