/*
 * Declares an empty public class whose constructor is never inlined.
 */
using System.Runtime.CompilerServices;

namespace GarvaDor
{
    public class MyClass
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public MyClass()
        {
        }
    }
}
