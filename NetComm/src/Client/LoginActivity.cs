/*
 * Keeps the credentials passed to OnCreate and logs in when btnDl_Click runs. It first saves the
 * user and password, encoded, under encodeInfo, then sends a login message over the shared
 * ClientConnector and waits up to 10 seconds for loginReturn. On an ok reply of at least 18 items
 * it stores the server details and three counts, records the current user in Global and starts
 * MainService. On any other outcome, including an exception, it clears encodeInfo and returns
 * false.
 */
using System;
using NetComm;
using NetComm.Biz;
using UitilityFrameX.IO;

namespace nat123client
{
    /// <summary>
    /// 登录：保存用户信息，向服务器发送login并等待loginReturn
    /// </summary>
    public class LoginActivity
    {
        private string userName = "";
        private string passWord = "";

        public void OnCreate(string user, string password)
        {
            userName = user;
            passWord = password;
        }

        public bool btnDl_Click()
        {
            try
            {
                "encodeInfo".SaveFileValueByKeyAndType(Encoder.Instance.Encode(string.Format("{0},{1},,,,", userName, passWord)), ".ec");
                EtyMessage msg = new EtyMessage();
                msg.funId = "login";
                msg.msgContentList.Add(ST<BizCommonFunction>.Obj.GetInitInfo(userName));
                EtyMessage ret = ST<ClientConnector>.Obj.SendMessageAndGetResult(msg, 10000);
                if (ret != null && ret.msgContentList.Count >= 18 && ret.msgContentList[0] == "ok")
                {
                    Global.SaveServerIpPortInfo(ret.msgContentList);
                    "natSumCount".SaveFileValueByKeyAndType(ret.msgContentList[15], ".txt");
                    "natWebCount".SaveFileValueByKeyAndType(ret.msgContentList[16], ".txt");
                    "daCount".SaveFileValueByKeyAndType(ret.msgContentList[17], ".txt");
                    Global.thisUserName = userName;
                    Global.thisPassWord = passWord;
                    Loger.i(userName + "登录成功");
                    new MainService().OnStartCommand(null, null, 0);
                    return true;
                }
                string reason = ret == null ? "cannot reach the server" : ret.msgContentList.Count > 0 ? ret.msgContentList[0] : "login failed";
                Loger.i(userName + "登录失败" + reason);
                System.Console.WriteLine(reason);
            }
            catch (Exception ex)
            {
                Loger.e("登录出错", ex);
                System.Console.WriteLine("login error:" + ex.Message);
            }
            "encodeInfo".SaveFileValueByKeyAndType("", ".ec");
            return false;
        }
    }
}
