/*
 * Builds the client identity values used by the business layer: a lazily computed hardware
 * fingerprint hash and a pipe-separated login string. GetInitInfo reads the encoded account record
 * from a local file. It decodes that record only when it needs the user name or must rewrite a
 * field, then appends the version, the hardware id and, when enabled, per-user local settings.
 * HardMd5 keeps its result in a static field shared by every caller.
 */
namespace NetComm.Biz
{
    using System;
    using System.Linq;
    using UitilityFrameX.IO;

    //原物理层，未使用业务层内容，所以将“业务层功能”分离到本类。
    /// <summary>
    /// 业务层功能
    /// </summary>
    public class BizCommonFunction
    {
        #region version
        /// <summary>
        /// Becomes the start of the second field of GetInitInfo's output, with any clientVesionInfo
        /// file value appended directly after it.
        /// </summary>
        public static string version = "linux4.1";
        #endregion

        #region HardMd5
        public static string HardMd5
        {
            get
            {
                // An empty cache means the hash has not been computed yet or the last attempt
                // failed, so it is retried on each read until it succeeds.
                if (hashedIdNew.IsEmpty())
                {
                    try
                    {
                        hashedIdNew = Encoder.Instance.Md5(ST<TcpFunctionHelper>.Obj.GetHardwareId());

                    }
                    catch (Exception e)
                    {
                        // On failure the field stays empty, and the getter returns an empty string
                        // instead of throwing.
                        Loger.e("设置md5码出错", e);
                    }
                }

                return hashedIdNew;
            }

            set
            {
                hashedIdNew = value;
            }
        }
        static String hashedIdNew = "";
        #endregion

        #region GetInitInfo
        /// <summary>
        /// 读取信息 。这是唯一的一处了。所有的引用都统一。
        /// </summary>
        /// <returns></returns>
        public string GetInitInfo(string userName = "", string serverIp = "")
        {
            // The record is kept in encoded form and is decoded below only when a user name must
            // be taken from it or a field must be replaced.
            var strEncodeInfo = ExtFunction.RealFileKeyValue("encodeInfo", ".ec");

            if (userName.IsEmpty())
            {
                var strEncodeInfoRes = Encoder.Instance.Decode(strEncodeInfo);

                var split = strEncodeInfoRes.Split(new char[] { ',' });

                // With fewer than two comma-separated fields, the user name stays empty.
                if (split.Length >= 2)
                {
                    userName = split[0];
                }
            }

            if (!serverIp.IsEmpty())
            {
                var extIpPortBuy = Global.SettingValue("extIpPortBuy", "");
                // This is a substring match, so any setting text that contains serverIp enables
                // the rewrite.
                if (extIpPortBuy.Contains(serverIp))
                {
                    var strEncodeInfoRes = Encoder.Instance.Decode(strEncodeInfo);

                    var split = strEncodeInfoRes.Split(new char[] { ',' });
                    // Only the second decoded field is changed, to the literal below, and the
                    // record is re-encoded so the output carries the same encoded form as the
                    // file.
                    split[1] = "sb";

                    var strNew = string.Join(",", split);
                    strEncodeInfo = Encoder.Instance.Encode(strNew);
                }
            }


            // Example with user u, empty version info, encoded record E and hardware id H:
            // u|linux4.1|E|H.
            var strOut = userName + "|" + version + ExtFunction.FileKeyValueEx("clientVesionInfo", "") + "|" + strEncodeInfo + "|" + ST<TcpFunctionHelper>.Obj.GetHardwareId();

            if (ExtFunction.ToBoolTry(Global.SettingValue("isEnableNatMultiLogin", "true")))
            {
                var NatLocalSettings = userName + "NatLocalSettings";
                var file1 = ExtFunction.FileKeyValueEx(NatLocalSettings, "");
                // Pipes in the per-user settings become semicolons, so this extra field cannot add
                // separators to the pipe-delimited string.
                strOut = strOut + "|" + file1.Replace("|", ";");
            }

            return strOut;
        }
        #endregion
    }
}
