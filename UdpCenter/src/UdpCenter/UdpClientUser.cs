/*
 * Serves one remote peer of a shared UDP server socket, turning its datagrams into messages and
 * sending replies back. Process checks each datagram's first byte: 0x7E frames become a hex string
 * that OnRecieveProtoData dispatches by message id, answering some ids itself and passing others
 * on through ProccessEty; 0x6E frames are parsed straight into a message. Messages passed on reach
 * cc's receive hook through a work queue, so cc must be assigned before traffic arrives. Every
 * outgoing path ends in SendByteWithEndPoint, which counts bytes per second and sends on the
 * shared socket. devNum, sendSN and recieveSN carry state between packets.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security;
using System.Text;
using System.Threading;
using UitilityFrameX.Tools;
using NetComm.Biz;
using NetComm.PureTcp;
using NetComm;

namespace UdpCenter
{
	public class UdpClientUser: NetComm.IUser
	{
        public string remoteIp;

        public string remotePort;

		public string ipPort;

        public SocketBuffer mySocket;

		public MyUdpClient cc;

		public string userName;

        public string userId;

		public bool isVisitor = false;

        /// <summary>
        /// Refreshed at the top of Process, even for datagrams that are then dropped as too short.
        /// </summary>
        public DateTime lastCommTime = DateTime.Now;

        static ProccessWorkQueue proccess4udp=new ProccessWorkQueue();

        public string devNum = "0";

        public string devNumDebug = "012345678901";

        /// <summary>
        /// Passed into every message this class builds; the shown code never changes it.
        /// </summary>
        public int sendSN = 0;

        public int recieveSN = 0;

        /// <summary>
        /// The buffer's EndPoint must be an IPEndPoint, or the casts below throw.
        /// </summary>
        public UdpClientUser(SocketBuffer serverUdpSocket)
        {
            mySocket = serverUdpSocket;
            remoteIp = ((IPEndPoint)mySocket.EndPoint).Address.ToString();
            remotePort = ((IPEndPoint)mySocket.EndPoint).Port.ToString();
            ipPort = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(serverUdpSocket.mySocket, serverUdpSocket.EndPoint);
            // Replaces the default, so log prefixes and local2remote tags name the peer's ip and
            // port.
            devNumDebug = ipPort;
        }

		private StringBuilder stoOld=new StringBuilder();


		public List<byte> byteDataList = new List<byte>();
	
		/// <summary>
		/// Together with sendByteLen, forms a byte counter for the current wall-clock second.
		/// </summary>
		private int thisSen = DateTime.Now.Second;

		private int sendByteLen=0;
		public object Process(Byte[] rawData)
		{
			lastCommTime = DateTime.Now;
            // Datagrams under 12 bytes produce no message and no reply.
            if (rawData.Length < 12)
            {
                return null;
            }
            if (rawData.Length > 0)
            {
                if (rawData[0] == 0x7E)
                {
                    string protoData = ST<ProtoDataHelper>.Obj.Proccess4Udp(rawData);
                    if (!protoData.IsEmpty())
                        OnRecieveProtoData(protoData);
                }
                else if (rawData[0] == 0x6E)
                {
                    Loger.d("接收到精简协议消息");
                    // The handler runs later on the work queue, so msg.user points back to this
                    // user and replies go through it.
                    ST<ProccessWorkQueue>.Obj5.Enque(() => {
                        var msg = ST<UdpMsgHelper>.Obj.GetEtyMessageByBytes(rawData);
                        msg.user = this;
                        msg.local2remote = this.devNumDebug;
                        cc.InvokeOnRecieveMsg(msg);
                    }, "消息接收处理线程InvokeOnRecieveMsg", 0L, true);
                }
                else
                {
                    Loger.d("未能识别的消息头");
                }
            }
            return null;
        }



		public void OnRecieveProtoData(string protoData)
		{
			EtyBase eb = ST<TcpMessageAnalyser>.Obj.GetEtyBaseByHexString(protoData);
            if (eb == null)
			{
				Loger.d(devNumDebug,"接收到的实体为空" + protoData);
                return;
			}
             eb.local2remote = this.devNumDebug;

			eb.user = this;

			string fun = eb.msgId;
			// devNum is the client's device number given when this user was created; a number
			// assigned by an earlier 8100 registration is kept for later packets.
			string no = devNum;

		    if(isVisitor)
            {
                // A visitor always registers and replies as device "1", whatever number it had.
                no = devNum = "1";
            }
            recieveSN = eb.recieveSN;
		    // Keeps this packet's serial for the common reply sent below.
		    int ssn = eb.recieveSN;

			if (fun == "8001")
			{
				string talk08 = eb.msgContent.Substring(8, 2);
				Loger.d(devNumDebug,"通用应答"+eb.msgContent);

			}
            else if (fun == "8100")
            {
                { 
                byte[] ts = new byte[] { 0x81, 0x00 };
                 byte[] sn = Encoding.GetEncoding("GBK").GetBytes(no);

				byte[] ha=ByteDataConverter.Instance.ConvertInt16ToBytes((UInt16)recieveSN);
				// Body is two bytes of the received serial, a zero byte, then the GBK device
				// number; for number "1" that is 4 bytes.
				byte[] impi = new byte[ sn.Length + 3];
				impi[0] = ha[0];
				impi[1] = ha[1];
				impi[2] = 0x00;
				sn.CopyTo(impi,3);

                // Built with the current devNum, so the reply carries the old number; the update
                // below only affects later packets.
                byte[] data = ST<TcpMessageCreator>.Obj2.GetSendMessageByParam(devNum, sendSN, ts, impi, "");
                SendByte(data, "注册应答");
                    try
                    {
                         string userNum = ByteDataConverter.Instance.HexToStr(eb.msgContent);
                        if (!userNum.IsEmpty())
                        {
                            // For content that decodes to " 42", result is 42 and devNum becomes
                            // "00000000042"; a result of zero or less keeps the old number.
                            int result = userNum.Trim().ToIntTry();
                            if (result > 0)
                            {
                                devNum = result.ToString().PadLeft(11, '0');
                            }
                        }


                    }
                    catch (Exception ex)
                    {
                        Loger.e("更新用户登陆信息出错", ex);
                    }
              }
			}
            else if (fun == "8104")
            {
                Loger.d(devNumDebug, "终端参数查询返回");
            }     
            else if (fun == "8900")
            {
            }
			else if(fun=="8200"||fun.ToLower()=="80ec"||fun.ToLower()=="80ed"||fun.ToLower()=="80ee"||fun.ToLower()=="80ef")
			{
				byte[] data = ST<TcpMessageCreator>.Obj2.GetServerCommonReply(devNum, sendSN, ssn);
                SendByte(data,"");
			}
            else if(fun == "8EEA" || fun == "0EEA")
            {
                ProccessEty(eb);
            }
			else if(fun=="8FFA" || fun == "0FFA")
			{
                ProccessEty(eb);
            }
			else
			{
				Loger.d(devNumDebug,"无法识别消息"+fun);
			}

		}

        private void ProccessEty(EtyBase eb)
        {
			// Conversion runs on the receiving thread; only the hand-off to cc is queued.
			var etyMsg = ST<TcpMessageAnalyser>.Obj.GetEtyMessageByEtyBase(eb);
			Loger.d(devNumDebug +"接收数消息"+etyMsg.funId.ToStringTry()); 
			ST<ProccessWorkQueue>.Obj5.Enque(() =>
			{
				this.cc.InvokeOnRecieveMsg(etyMsg);
			}, "消息接收处理线程InvokeOnRecieveMsg", 0L, true);
		}


		public void SendEtyWithEndPoint(EtyMessage ety, EndPoint endPoint = null, bool autoReSend = false)
		{
			// A null endPoint sends to the peer this user was created for.
			byte[] rs = ST<UdpMsgHelper>.Obj.GetSendMessageByEty(devNum, sendSN, ety);
		
			SendByteWithEndPoint(rs, "发送数组" + ety.funId, endPoint);
			
		}
		public void SendEty(EtyMessage ety)
		{
			SendEtyWithEndPoint(ety);
		}
        public void SendEty(EtyMessage ety,bool autoReSend)
        {
            SendEtyWithEndPoint(ety, null, autoReSend);
        }

        public void SendByte(byte[] bts, string dataType="")
		{
			SendByteWithEndPoint(bts, dataType,null);
		}
		public void SendByteWithEndPoint(byte[] bts, string dataType = "", EndPoint endPoint=null)
		{
            int sd = DateTime.Now.Second;
            // A new second resets the counter, so the limit applies per clock second rather than
            // over a sliding window.
            if (sd != thisSen)
            {
                thisSen = sd;
                sendByteLen = 0;
            }
            sendByteLen = sendByteLen + bts.Length;
            if (sendByteLen > 10000000)
            {
                // Sleeps for the rest of the current second, for example 700 ms when the limit is
                // crossed at millisecond 300.
                int sx= 1000 - DateTime.Now.Millisecond;
                Java.Lang.Thread.Sleep(sx);
                Loger.d("速度超过10M每秒" + sx);
            }

				// Logging errors are caught so they cannot stop the send below.
				try
				{
					if (endPoint != null)
					{
                        string logText = ST<TcpFunctionHelper>.Obj.GetIpPortInfo(mySocket.mySocket, endPoint);
                        Loger.d(logText + dataType + "发送数据");
                    }
                    else
                    {
                        Loger.d(ipPort + dataType + "发送数据");
                    }
				}
				catch (Exception ex)
				{
					Loger.e("处理日志出错", ex);
				}

                // Socket errors from SendTo are not caught here and reach the caller.
                if (endPoint == null)
                    this.mySocket.mySocket.SendTo(bts, this.mySocket.EndPoint);
                else this.mySocket.mySocket.SendTo(bts, endPoint);
		}
	}
}
