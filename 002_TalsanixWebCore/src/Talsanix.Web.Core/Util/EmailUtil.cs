/*
 * Sends mail through System.Net.Mail and checks whether an SMTP server accepts a recipient by
 * speaking the protocol directly over TCP. Exists drives that check and sends one command at a
 * time through OperaStream. OperaStream writes a CRLF-terminated line and returns the three-digit
 * status code of the first reply line. The three Send overloads build the same UTF-8 MailMessage
 * and differ in priority, authentication, port and SSL, and in whether a failed send is reported
 * as a return value or an exception.
 */
using System.IO;
using System.Text;
using System.Net.Mail;
using System.Net.Sockets;

namespace Talsanix.Web.Core.Util
{
    /// <summary>
    /// 封装发送Email类
    /// </summary>
    public static class EmailUtil
    {
        /// <summary>
        /// 根据smpt服务器、邮件账号测试邮件是否存在
        /// </summary>
        public static bool Exists(string email, string server, int port)
        {
            // Steps through the greeting, HELO, MAIL FROM and RCPT TO, requiring 250 after each
            // command; the first other code sends QUIT and returns false. Connection or read
            // errors are not caught and propagate, and the using block closes the socket either
            // way.
            using (var tcpc = new TcpClient())
            {
            tcpc.Connect(server, port);
            var stream = new StreamReader(tcpc.GetStream(), Encoding.Default);
            // Reads and discards the server's greeting line so the next ReadLine sees the reply to
            // HELO.
            stream.ReadLine();

            if (OperaStream(tcpc, "HELO " + server) != "250")
            {
                OperaStream(tcpc, "QUIT");
                return false;
            }

            if (OperaStream(tcpc, "MAIL FROM: My@My.com") != "250")
            {
                OperaStream(tcpc, "QUIT");
                return false;
            }

            // A 250 here means the server accepted the address as a recipient; no message is sent,
            // since QUIT follows directly.
            if (OperaStream(tcpc, "RCPT TO: " + email) != "250")
            {
                OperaStream(tcpc, "QUIT");
                return false;
            }

            OperaStream(tcpc, "QUIT");
            return true;
            }
        }

        /// <summary>
        /// 生成邮件地址的mailto链接HTML
        /// </summary>
        public static string ToHtml(string email)
        {
            // The same encoded text fills both the href and the link body, so characters such as <
            // or " in the address cannot break the markup.
            var encoded = System.Net.WebUtility.HtmlEncode(email);
            return "<a href=\"mailto:" + encoded + "\">" + encoded + "</a>";
        }

        /// <summary>
        /// 运行SMTP协议
        /// </summary>
        internal static string OperaStream(TcpClient tcpc, string strCmd)
        {
            // SMTP commands end with CRLF, and the server does not answer until it sees one.
            strCmd = strCmd + "\r\n";
            Stream stream = tcpc.GetStream();
            //创建发送数据对象 
            byte[] byteCmd = Encoding.Default.GetBytes(strCmd.ToCharArray());
            //写入数据 
            stream.Write(byteCmd, 0, byteCmd.Length);
            //创建数据返回对象 
            var ssr = new StreamReader(tcpc.GetStream(), Encoding.Default);
            // Reads only the first reply line; e.g. "250 OK" yields "250". The line must have at
            // least three characters, otherwise Substring throws.
            var str = ssr.ReadLine();
            var sKey = str.Substring(0, 3);
            return sKey;
        }
        //发送邮件
        public static void Send(string SMTPServer, string From, string To, string Subject, string Body, bool IsHtml)
        {
            // An empty or null sender or recipient returns silently, while a malformed address
            // makes MailAddress throw.
            if (string.IsNullOrEmpty(From) || string.IsNullOrEmpty(To)) return;
            // 定义邮件地址和显示的邮件名称 
            var FromObj = new MailAddress(From);
            var ToObj = new MailAddress(To);
            //使用提供的邮件地址和邮件名称构造一个 MailMessage，即创建了一个 MailMessage 对象 
            var mailObj = new MailMessage(FromObj, ToObj);
            //根据传递过来的邮件主题来确定邮件的主题 
            mailObj.Subject = Subject;
            //根据传递过来的邮件正文确定邮件的正文 
            mailObj.Body = Body;
            //是否可以在邮件正文中使用 HTML 
            mailObj.IsBodyHtml = IsHtml;
            //邮件主题编码 
            mailObj.SubjectEncoding = Encoding.UTF8;
            //邮件正文编码 
            mailObj.BodyEncoding = Encoding.UTF8;
            //邮件优先级 
            mailObj.Priority = MailPriority.High;
            //创建发送邮件的 SmtpClient 对象 
            var SmtpObj = new SmtpClient(SMTPServer);
            // No port or credentials are set, so SmtpClient uses its defaults, and send failures
            // propagate as exceptions.
            SmtpObj.Send(mailObj);
        }

        public static void Send(string SMTPServer, string From, string UserName, string Password, string To, string Subject, string Body, bool IsHtml)
        {
            if (string.IsNullOrEmpty(From) || string.IsNullOrEmpty(To)) return;
            // 定义邮件地址和显示的邮件名称 
            var FromObj = new MailAddress(From);
            var ToObj = new MailAddress(To);
            //使用提供的邮件地址和邮件名称构造一个 MailMessage，即创建了一个 MailMessage 对象 
            var mailObj = new MailMessage(FromObj, ToObj);
            //根据传递过来的邮件主题来确定邮件的主题 
            mailObj.Subject = Subject;
            //根据传递过来的邮件正文确定邮件的正文 
            mailObj.Body = Body;
            //是否可以在邮件正文中使用 HTML 
            mailObj.IsBodyHtml = IsHtml;
            //邮件主题编码 
            mailObj.SubjectEncoding = Encoding.UTF8;
            //邮件正文编码 
            mailObj.BodyEncoding = Encoding.UTF8;
            //邮件优先级 
            mailObj.Priority = MailPriority.High;
            //创建发送邮件的 SmtpClient 对象 
            var SmtpObj = new SmtpClient(SMTPServer);
            // 发送邮件服务器的验证，如果服务器需要验证的话 
            if (UserName != "" && Password != "")
            {
                // Credentials are attached only when neither value equals ""; a null UserName or
                // Password still passes this check.
                SmtpObj.Credentials = new System.Net.NetworkCredential(UserName, Password);
            }
            //发送邮件 
            SmtpObj.Send(mailObj);
        }

        //发送邮件
        public static bool Send(string SMTPServer, int Port, bool EnableSsl, string FromName, string From, string UserName, string Password, string ToName, string To, string Subject, string Body, bool IsHtml)
        {
            // Unlike the other overloads this one reports failure as false, but a malformed From
            // or To still throws from MailAddress before the try below.
            if (string.IsNullOrEmpty(From) || string.IsNullOrEmpty(To)) return false;
            // 定义邮件地址和显示的邮件名称 
            var FromObj = new MailAddress(From, FromName);
            var ToObj = new MailAddress(To, ToName);
            //使用提供的邮件地址和邮件名称构造一个 MailMessage，即创建了一个 MailMessage 对象 
            var mailObj = new MailMessage(FromObj, ToObj);
            //根据传递过来的邮件主题来确定邮件的主题 
            mailObj.Subject = Subject;
            //根据传递过来的邮件正文确定邮件的正文 
            mailObj.Body = Body;
            //是否可以在邮件正文中使用 HTML 
            mailObj.IsBodyHtml = IsHtml;
            //邮件主题编码 
            mailObj.SubjectEncoding = Encoding.UTF8;
            //邮件正文编码 
            mailObj.BodyEncoding = Encoding.UTF8;
            //邮件优先级 
            mailObj.Priority = MailPriority.Normal;
            //创建发送邮件的 SmtpClient 对象 
            var SmtpObj = new SmtpClient(SMTPServer);
            // 定义发送邮件的邮件服务器，端口 
            SmtpObj.Port = Port;
            SmtpObj.EnableSsl = EnableSsl;
            // Must come before the Credentials assignment, because setting UseDefaultCredentials
            // to true replaces Credentials with the default network credentials; the explicit
            // credentials below take effect only because they are assigned afterwards.
            SmtpObj.UseDefaultCredentials = true;
            SmtpObj.DeliveryMethod = SmtpDeliveryMethod.Network;
            // 发送邮件服务器的验证，如果服务器需要验证的话 
            if (UserName != "" && Password != "")
            {
                SmtpObj.Credentials = new System.Net.NetworkCredential(UserName, Password);
            }
            //发送邮件 
            try
            {
                // Any failure during sending returns false, and the exception details are dropped.
                SmtpObj.Send(mailObj);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }
}
