/*
 * Gives Android-style MessageBox Show calls a console form: each overload writes the message to
 * standard output, and the three-argument overload first prints a starred title line when the
 * title is not empty.
 */
using System;

namespace System
{
    public class MessageBoxAndroid
    {
        /// <summary>
        /// 兼容安卓MessageBox
        /// </summary>
        /// <param name="msg"></param>
        public void Show(string msg)
        {

           
            Console.WriteLine(msg);
        }
        /// <summary>
        /// 兼容安卓MessageBox
        /// </summary>
        /// <param name="msg"></param>
        public void Show(object context,string msg,string title="")
        {


            if (!ExtFunction.IsEmpty(title))
            {
                Console.WriteLine("********"+title+"********");
            }
            Console.WriteLine(msg);
        }
    }
}
