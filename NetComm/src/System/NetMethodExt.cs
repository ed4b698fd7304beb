/*
 * Adds a fire-and-forget write extension for NetworkStream: the write starts asynchronously and
 * control returns at once to the caller.
 */
using System;
using System.Net.Sockets;

namespace System
{
    public static class NetMethodExt
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void WriteAsy(this NetworkStream ns, byte[] bts, int start, int count)
        {
            // Completion goes to CallBack, whose body is empty, with no state object.
            ns.BeginWrite(bts, start, count, CallBack, null);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static void CallBack(IAsyncResult result)
        {

        }
    }
}
