/*
 * Exposes a Java-style static Sleep that blocks the calling thread for the given milliseconds
 * through System.Threading.Thread.Sleep.
 */
using System.Threading;

namespace Java.Lang
{
    public class Thread
    {
        /// <summary>
        /// Thread.Sleep
        /// </summary>
        /// <param name="millSecond"></param>
        public static void Sleep(int millSecond)
        {
            System.Threading.Thread.Sleep(millSecond);
        } 
    }
}
