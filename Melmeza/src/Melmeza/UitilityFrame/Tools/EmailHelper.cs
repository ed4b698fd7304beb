/*
 * Sends one email through an SMTP server with user name and password credentials. The short
 * sendmail overload reads host, user and password through ExtFunction.FileKeyValueEx, uses the
 * SMTP user as sender when none is given, and hands everything to the full overload. That overload
 * builds the message, sends it, and returns true on success or logs and returns false when Send
 * fails. Address parsing and attachment loading happen before the try block, so their errors are
 * thrown rather than turned into false.
 */
using System; 
using System.Net.Mail;
namespace Melmeza.UitilityFrame.Tools {
    public class EmailHelper { 
        /// <summary>
        /// 使用C#发送HTML格式的Email
        /// </summary>
        /// <param name="sfrom">发送人</param>
        /// <param name="sfromer">发送人姓名或公司名</param>
        /// <param name="sto">收件人</param>
        /// <param name="stoer">收件人姓名或公司名</param>
        /// <param name="sSubject">标题</param>
        /// <param name="sBody">正文</param>
        /// <param name="sfile">附件地址</param>
        /// <param name="isHtml">正文是否是网页内容</param>
        /// <returns></returns>
        public bool sendmail(string sfrom, string sfromer, string sto, string stoer, string sSubject, string sBody, string sfile = "", bool isHtml = true) {
           // All three settings are read on every call, each with its own default when the key is
           // absent.
           string sSMTPHost = ExtFunction.FileKeyValueEx("sSMTPHost", "smtp.mailhost.example", ".txt");
            string sSMTPuser = ExtFunction.FileKeyValueEx("sSMTPuser", "system@mailhost.example", ".txt");
            string sSMTPpass = ExtFunction.FileKeyValueEx("sSMTPpass", "SMTP_PASSWORD", ".txt");
            // An empty sender falls back to the SMTP account, which keeps the From address in line
            // with the account the server authenticates.
            if (ExtFunction.IsEmpty(sfrom)) {
                sfrom = sSMTPuser;
            }
            return sendmail(sfrom, sfromer, sto, stoer, sSubject, sBody,sfile, sSMTPHost, sSMTPuser, sSMTPpass, isHtml);
        }

      
        //发mail
     
        /// <summary>
        /// 使用C#发送HTML格式的Email
        /// </summary>
        /// <param name="sfrom">发送人</param>
        /// <param name="sfromer">发送人姓名或公司名</param>
        /// <param name="sto">收件人</param>
        /// <param name="stoer">收件人姓名或公司名</param>
        /// <param name="sSubject">标题</param>
        /// <param name="sBody">正文</param>
        /// <param name="sfile">附件地址</param>
        /// <param name="sSMTPHost">stmp名名</param>
        /// <param name="sSMTPuser">邮箱用户名</param>
        /// <param name="sSMTPpass">邮箱密码</param>
        /// <param name="isHtml">正文是否是网页内容</param>
        /// <returns></returns> 
        public bool sendmail(string sfrom, string sfromer, string sto, string stoer, string sSubject, string sBody, string sfile, string sSMTPHost, string sSMTPuser,string sSMTPpass,bool isHtml=true)
        {
            // MailAddress throws a FormatException for a malformed address; this runs outside the
            // try, so it propagates instead of returning false.
            MailAddress from = new MailAddress(sfrom, sfromer);
            MailAddress to = new MailAddress(sto, stoer);
            MailMessage mail = new MailMessage(from,to); 
            SmtpClient smtpclient;

            // Only the empty string means no attachment; any other value, null included, goes to
            // the Attachment constructor, which opens that file path and throws here, outside the
            // try, if it cannot.
            if (sfile != "")
            {
                mail.Attachments.Add(new Attachment(sfile));
            }
            mail.Subject = sSubject;

         
            mail.Body= sBody; 
            mail.IsBodyHtml = isHtml;
            // Only the body is encoded as GB2312; the subject keeps the default encoding.
            mail.BodyEncoding = System.Text.Encoding.GetEncoding("GB2312");
            mail.Priority = System.Net.Mail.MailPriority.High;
            // Port and SSL are not set, so they keep whatever the SmtpClient defaults provide.
            smtpclient = new SmtpClient();
            smtpclient.Host = sSMTPHost;
            smtpclient.Credentials = new System.Net.NetworkCredential(sSMTPuser,sSMTPpass);
            smtpclient.DeliveryMethod = SmtpDeliveryMethod.Network; 
            try
            {
                smtpclient.Send(mail);
                return true;
            }             catch (Exception e1)
            {
                Loger.e("发送邮件出错", e1);
                return false; 
            }         finally
            {
                // Disposing the message in finally releases any attachment file stream whether
                // Send succeeded or not.
                mail.Dispose();  
            }
        }
    }
}
