/*
 * Declares a Control type whose Invoke takes an optional Action and has an empty body.
 */
using System;

namespace System.Windows.Forms
{
    public class Control
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void Invoke(Action action = null) {
        }
    }
}
