/*
 * Declares a class whose only member is an empty, non-inlined constructor.
 */
namespace NotModifiedResponses
{
	class ResponseSupport
	{
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)] 
        public ResponseSupport()
		{
        }
	}
}
