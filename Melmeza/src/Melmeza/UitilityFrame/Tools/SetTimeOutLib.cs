/*
 * Runs work and then waits, up to a timeout, for the public returnObject field to become non-null,
 * polling every 100 ms. The two callback overloads start a background thread that calls the
 * blocking SetTimeOut(action, timeOut) and then run the callback, directly or through a Control's
 * Invoke; they differ only in whether the callback receives returnObject. Errors from the work and
 * from the callback are caught and logged separately, so a failing action still lets the callback
 * run.
 */
using System;
using System.Windows.Forms;
    
namespace Melmeza.UitilityFrame.Tools
{
    /// <summary>
    /// 可回调内容的超时的。原来有过一个以页为基类的版本。后来因客户投诉，严重影响到网页识别时的异步打开。遂进行改造
    /// </summary>
    public class SetTimeOutLib
    {
        /// <summary>
        /// 新建一个实例使用
        /// </summary>
        public static SetTimeOutLib NewItem {
            // Each get builds a fresh instance. Because returnObject lives on the instance,
            // reusing one whose returnObject is already set would end the next wait at once.
            get {
                SetTimeOutLib item = new SetTimeOutLib();
                return item;
            }
        }
        /// <summary>
        /// 带超时的运行
        /// </summary>
        /// <param name="actionDoInThread">工作方法</param>
        /// <param name="callBack">回掉方法</param>
        /// <param name="control">指定控件的线程运行回掉方法</param>
        /// <param name="timeOut">等待的时间</param>
        public void SetTimeOut(Action actionDoInThread, Action<object> callBack, Control control=null, int timeOut=30000) {
            // The thread is a background thread, so it does not keep the process alive while
            // waiting out the timeout.
            new System.Threading.Thread(() =>
            {
                Exception exx = null;
                try
                {
                    SetTimeOut(actionDoInThread, timeOut);
                }
                catch (Exception ex)
                {
                    exx = ex;
                    Loger.e("SetTimeOut(actionDoInThread, timeOut)发生异常", ex);
                }
                try
                {
                    if (callBack != null)
                    {
                        if (control != null)
                        {
                            // With a control the callback goes through its Invoke; with null it
                            // runs on this worker thread.
                            control.Invoke(new Action(() =>
                            {
                                // returnObject is read when the callback runs, so it is null if
                                // the wait ended by timeout.
                                callBack(returnObject);
                            }));
                        }
                        else
                        {
                            callBack(returnObject);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Loger.e("SetTimeOut回调出错", ex);
                }
            }) { IsBackground = true }.Start();
        }
        /// <summary>
        /// 带超时的运行
        /// </summary>
        /// <param name="actionDoInThread">工作方法</param>
        /// <param name="callBack">回掉方法</param>
        /// <param name="control">指定控件的线程运行回掉方法</param>
        /// <param name="timeOut">等待的时间</param>
        public void SetTimeOut(Action actionDoInThread,Action callBack, Control control = null, int timeOut = 30000 ) {
            new System.Threading.Thread(() =>
            {
                Exception exx = null;
                try
                {
                    SetTimeOut(actionDoInThread, timeOut);
                }
                catch (Exception ex)
                {
                    exx = ex;
                    Loger.e("SetTimeOut(actionDoInThread, timeOut)发生异常", ex);
                }
                try
                {
                    if (callBack != null)
                    {
                        if (control != null)
                        {
                            control.Invoke(new Action(() =>
                            {
                                callBack();
                            }));
                        }
                        else
                        {
                            callBack();
                        }
                    }
                }
                catch (Exception ex)
                {
                    Loger.e("SetTimeOut回调出错", ex);
                }
            }) { IsBackground = true }.Start();
        }



        /// <summary>
        /// Blocks the calling thread: the action runs first on that thread, then polling begins,
        /// and the timeout is measured from before the action. E.g. timeOut 30000 and an action
        /// taking 5 s leaves about 25 s of 100 ms polls; an action taking 40 s skips the loop
        /// entirely and logs a timeout.
        /// </summary>
        public void SetTimeOut(Action actionDoInThread, int timeOut = 30000)
        {
            try
            {
                DateTime dateStart = DateTime.Now;
                if (actionDoInThread != null)
                {
                    actionDoInThread();
                }
                double timeLast = (DateTime.Now - dateStart).TotalMilliseconds;
                while (returnObject == null && timeLast < timeOut)
                {
                    Java.Lang.Thread.Sleep(100);
                    timeLast = (DateTime.Now - dateStart).TotalMilliseconds;
                }
                // A timeout is only logged and the method returns normally; callers tell it apart
                // by returnObject still being null.
                if (timeLast >= timeOut)
                {
                    Loger.i("SetTimeOut数据超时");
                }
            }
            catch (Exception exx)
            {
                Loger.e("SetTimeOut出错", exx);
            }
        }
        /// <summary>
        /// The value the wait watches. This class only reads it, so the action or other code must
        /// assign it for the wait to end before the timeout.
        /// </summary>
        public object returnObject;
    }
}
