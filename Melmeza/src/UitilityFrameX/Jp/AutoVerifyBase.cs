/*
 * Base class whose virtual AutoVerify throws unless a subclass overrides it.
 */
using System;

namespace UitilityFrameX.Jp
{
    public class AutoVerifyBase
    {
        public virtual void AutoVerify()
        {
            throw (new Exception("必须在子类实现此函数"));
        }
    }
}
