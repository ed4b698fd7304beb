/*
 * Declares only a static Instance field, set from ST<ByteRegex>.Obj.
 */
using System;

namespace NetComm.ByteLib
{
    //正则处理的公共类在此类
    //注意：尽量使用Split代替Regex.Split；Replace代替Regex.Replace
    public class ByteRegex
    {
        public static ByteRegex Instance = ST<ByteRegex>.Obj;
    }
}
