/*
 * Wraps each outgoing UDP payload in a delimiter and splits received bytes back into payloads. Any
 * tail that lacks a closing delimiter is held until later datagrams complete it. The delimiter is
 * static and built by the first constructor call, but the receive buffer and start flag belong to
 * each instance, so one instance should serve one incoming stream. It also checks netstat output
 * to see whether a UDP port is bound.
 */
namespace NetComm.Biz
{
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using UitilityFrameX.Tools;
using NetComm.ByteLib;
using NetComm;
public class UdpFunctionHelper
{
    /// <summary>
    /// The delimiter is 0x8e, the UTF-8 text, then 0x8e; _splitHex holds the same bytes as hex for
    /// string searching.
    /// </summary>
    private static byte[] _splitBytes;
    private static string _splitHex;
    private List<byte> _buffBytes = new List<byte>();
    /// <summary>
    /// This is checked only until a datagram starts with the delimiter, and it is never reset
    /// afterwards.
    /// </summary>
    private bool _isRecieveStart = false;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public UdpFunctionHelper()
    {
        try{
        if(_splitBytes == null)
        {
            var chts = UTF8Encoding.Default.GetBytes("{@#nat123@#}");
            List<byte> oChts = new List<byte>();
            oChts.Add(0x8e);
            oChts.AddRange(chts);
            oChts.Add(0x8e);
            _splitBytes = oChts.ToArray();

            _splitHex  = ByteDataConverter.Instance.Byte2Hex(_splitBytes, 0);
        }
        } catch(Exception ex)
        {
            Loger.e("UdpFunctionHelper.初始化出错",ex);
        }
    }

    /// <summary>
    /// 给要发送的数据添加前后分隔符
    /// </summary>
    /// <param name="bts">要发送的数据</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void AddSplit(ref byte[] bts)
    {
        try{
        var o1 = ByteHelper.Instance.Concat(_splitBytes, bts);
        // The array is replaced only if both joins succeed; on an exception the caller keeps the
        // original bytes.
        bts =ByteHelper.Instance.Concat(o1, _splitBytes);
        } catch(Exception ex)
        {
            Loger.e("UdpFunctionHelper.AddSplit出错",ex);
        }
    }

    /// <summary>
    /// 移除分隔符
    /// </summary>
    /// <param name="bts">收取到的数据</param>
    /// <returns>开头结尾范围内截取到的数据</returns>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public List<byte[]> RemoveSplit(ref byte[] bts)
    {
        var olist = new List<byte[]>();

        try{
        //新的数据传过来的,判断是否是开始符 
        if(!_isRecieveStart)
        {
            if(ByteHelper.Instance.IsStartWith(bts, _splitBytes))
            {
                _isRecieveStart = true;
            } else
            {
                Loger.i("转发发生严重错误,没有开始符");
            }
        }

        // New bytes are appended to the leftover tail, so a payload split across datagrams is
        // rejoined before searching.
        _buffBytes.AddRange(bts);

        var obytes = _buffBytes.ToArray();        
        var hex = ByteDataConverter.Instance.Byte2Hex( obytes,0);

        // Each delimiter becomes a comma and empty entries are dropped, so adjacent delimiters
        // yield nothing: D A D D B gives the pieces A and B.
        var hex2 = hex.Replace(_splitHex, ",");
        var harr = hex2.Split(new char[]{','},StringSplitOptions.RemoveEmptyEntries);
        var count = harr.Length;
        _buffBytes= new List<byte>();
        //末尾没有结束符的,把最后一段留在缓存中等待后续数据
        if(!(hex.EndsWith(_splitHex)))
        {
            // With pieces A and B and no trailing delimiter, count drops to 1, so A is returned
            // and B stays buffered.
            count --;
            var delbts = ByteDataConverter.Instance.Hex2Byte( harr[count],0);
            _buffBytes= new List<byte>();
            _buffBytes.AddRange(delbts);
        }

        if(count > 0)
        {
        for(var i = 0; i < count; i++)
        {
            var bb = ByteDataConverter.Instance.Hex2Byte( harr[i] ,0);
            olist.Add(bb);
        }
        }

        } catch(Exception ex)
        {
            Loger.e("UdpFunctionHelper.RemoveSplit出错",ex);
            // Any failure returns the raw input as the only entry and drops the buffered tail.
            olist.Add(bts);
            _buffBytes= new List<byte>();
        }

        return olist;
    }

   [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
   public bool IsUdpOpen (string ip, int port)
   {
    try{
     using var p = new System.Diagnostics.Process();
     p.StartInfo= new System.Diagnostics.ProcessStartInfo("netstat","-a -p udp");
     p.StartInfo.CreateNoWindow=true;
     p.StartInfo.UseShellExecute = false;
     p.StartInfo.WindowStyle=System.Diagnostics.ProcessWindowStyle.Hidden;
     p.StartInfo.RedirectStandardOutput=true;
     p.Start();
    // Output is read fully before waiting for exit, so a full stdout pipe cannot stall the child
    // process.
    var ouput =p.StandardOutput.ReadToEnd(); 
    p.WaitForExit();
    // The trailing space stops port 80 from matching ":8080"; a port bound on every address
    // (0.0.0.0) is open for ip too.
    var isOpen = ouput.IndexOf(" "+ip+":"+port + " ") >=0 || ouput.IndexOf(" 0.0.0.0:"+port + " ") >=0;
    if(isOpen)
    {
        return true;
    }
    return false;
    } catch(Exception ex)
    {
        Loger.e("判断udp是否通出错", ex);
        // A failure to run or read netstat is reported as closed.
        return false;
    }

   }
}
}
