/*
 * Holds a raw pipe handle and its connection state as a serializable pair. Constructors build the
 * handle from an int, with state NotSet unless one is given; the parameterless constructor uses
 * -1.
 */
using System;

namespace SylaRio.NamedPipes
{
    [Serializable()]
    public sealed class PipeHandle
    {
        public IntPtr Handle;
        public SylaRio.InterProcessComm.InterProcessConnectionState State;

        public PipeHandle(int hnd)
        {
            Handle = new IntPtr(hnd);
            State = InterProcessComm.InterProcessConnectionState.NotSet;
        }

        public PipeHandle(int hnd, InterProcessComm.InterProcessConnectionState state)
        {
            Handle = new IntPtr(hnd);
            State = state;
        }

        public PipeHandle()
        {
            Handle = new IntPtr(-1);
            State = InterProcessComm.InterProcessConnectionState.NotSet;
        }
    }
}
