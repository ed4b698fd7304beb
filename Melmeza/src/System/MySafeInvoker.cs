/*
 * Wraps delegate calls so an exception is logged through Loger.Instance.WriteErrorLog, passed to
 * an optional ExceptionHandler with OwerWindow and the delegate's method name, and then swallowed;
 * value-returning calls give default(T). The factory methods build fresh instances that differ
 * only in their handler: one forwards just the exception to a caller's delegate, one rethrows a
 * wrapped exception, and two compose message text from the failure. Instance is a lazily created
 * shared object with no handler, so it only logs. The eight invoke methods differ only in the
 * number of arguments and whether a value is returned.
 */
namespace System
{
    using System.Windows.Forms;

    public class MySafeInvoker
    {
        /// <summary>
        /// Called after logging with OwerWindow, the failing delegate's method name and the
        /// exception; if it throws, that exception leaves the invoke method.
        /// </summary>
        public Action<IWin32Window, string, Exception> ExceptionHandler;
        private static MySafeInvoker instance = null;
        /// <summary>
        /// Passed as-is to ExceptionHandler at failure time; it stays null unless a caller assigns
        /// it.
        /// </summary>
        public Form OwerWindow;

        /// <summary>
        /// Each factory returns a new instance, separate from the shared Instance.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MySafeInvoker CreateNewAutoHandleExceptionInstance(Form owerWindow) {
            return new MySafeInvoker {
                ExceptionHandler = (Action<IWin32Window, string, Exception>)((ower, functioName, ex) => {
                    string str = string.Format("调用函数[{0}]发生异常，{1}", functioName, ex.Message);
                })
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MySafeInvoker CreateNewAutoHandleExceptionInstance(Form owerWindow, string message, bool showException) {
            return new MySafeInvoker {
                ExceptionHandler = delegate (IWin32Window ower, string functioName, Exception ex) {
                    string str = message;
                    if (showException) {
                        string str2 = string.IsNullOrEmpty(message) ? "" : ",";
                        str = message + str2 + ex.Message + ",调用函数[" + functioName + "]发生异常";
                    }
                }
            };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MySafeInvoker CreateNewManualHandleExceptionInstance(Action<Exception> exceptionHandler) {
            // Drops the window and method name and gives the caller's delegate only the exception;
            // a null exceptionHandler fails only when an exception is being handled.
            return new MySafeInvoker { ExceptionHandler = (ower, functioName, ex) => exceptionHandler(ex) };
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public static MySafeInvoker CreateNewThrowExceptionInstance() {
            // Wraps the failure with the method name in the text and the original as
            // InnerException; since it throws after logging, invoke methods on this instance never
            // reach their default return.
            return new MySafeInvoker { ExceptionHandler = (ower, functioName, ex) => { throw new Exception(ex.Message + ",调用函数[" + functioName + "]发生异常", ex); } };
        }

        /// <summary>
        /// Created on first access and then shared; it has no ExceptionHandler, so calls through it
        /// only log and swallow.
        /// </summary>
        public static MySafeInvoker Instance
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get {
                if (instance == null) {
                    instance = new MySafeInvoker();
                }
                return instance;
            }
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public T SafeInvoke<T>(Func<T> function) {
            try {
                return function();
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + function.Method.Name + "]", exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
                return default(T);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public T SafeInvoke<T, T1>(Func<T1, T> function, T1 t1) {
            try {
                return function(t1);
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + function.Method.Name + "]", exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
                return default(T);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public T SafeInvoke<T, T1, T2>(Func<T1, T2, T> function, T1 t1, T2 t2) {
            try {
                return function(t1, t2);
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + function.Method.Name + "]", exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
                return default(T);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public T SafeInvoke<T, T1, T2, T3>(Func<T1, T2, T3, T> function, T1 t1, T2 t2, T3 t3) {
            try {
                return function(t1, t2, t3);
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + function.Method.Name + "]", exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
                return default(T);
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SafeInvokeAction(Action function) {
            try {
                function();
            }
            catch (Exception exception) {
                // The closing bracket is appended only together with the name, so a null name
                // leaves just the prefix text.
                Loger.Instance.WriteErrorLog("调用函数出错,[" + (function.Method.Name == null ? "" : (function.Method.Name + "]")), exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SafeInvokeAction<T>(Action<T> function, T t) {
            try {
                function(t);
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + (function.Method.Name == null ? "" : (function.Method.Name + "]")), exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SafeInvokeAction<T1, T2>(Action<T1, T2> function, T1 t1, T2 t2) {
            try {
                function(t1, t2);
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + (function.Method.Name == null ? "" : (function.Method.Name + "]")), exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SafeInvokeAction<T1, T2, T3>(Action<T1, T2, T3> function, T1 t1, T2 t2, T3 t3) {
            try {
                function(t1, t2, t3);
            }
            catch (Exception exception) {
                Loger.Instance.WriteErrorLog("调用函数出错,[" + (function.Method.Name == null ? "" : (function.Method.Name + "]")), exception);
                if (this.ExceptionHandler != null) {
                    this.ExceptionHandler(this.OwerWindow, function.Method.Name, exception);
                }
            }
        }
    }
}
