using System;
using System.Windows.Forms;
using System.Text;

using System.Runtime.InteropServices;
using System.IO;
using System.Net;
using System.Xml;
using System.Text.RegularExpressions;

namespace diskfeedback
{
	public class FeedBackToCBS
	{
        //反馈状态
        public enum FeedbackState
        {
            //用户反馈
            Feedback = 0,
            //产品异常
            ProductError = 1,
            //有人帮助
            Tips = 2
        }

		[DllImport("VanMail.dll")]
		private static extern int Login([MarshalAs(UnmanagedType.BStr)] string mailServer, [MarshalAs(UnmanagedType.BStr)] string userName, [MarshalAs(UnmanagedType.BStr)] string password, int nPort);

		[DllImport("VanMail.dll")]
		private static extern void SetAddress([MarshalAs(UnmanagedType.BStr)] string userMail, [MarshalAs(UnmanagedType.BStr)] string cbsMail);

		[DllImport("VanMail.dll")]
		private static extern void RemoveAllAffix();

		[DllImport("VanMail.dll")]
		private static extern bool AddAffixPath([MarshalAs(UnmanagedType.BStr)] string affixPath);

		[DllImport("VanMail.dll")]
		private static extern void SetMail([MarshalAs(UnmanagedType.BStr)] String subject, [MarshalAs(UnmanagedType.BStr)] String content);

		[DllImport("VanMail.dll")]
		private static extern int Send();

        private const string dllPath = "VanMail.dll";

        private string hostName = string.Empty;

        private string userName = string.Empty;

        private string password = string.Empty;

        private string userMail = string.Empty;

        private string content = string.Empty;

        private string affixPath = string.Empty;

        private string cbsMail = string.Empty;

        private string port = string.Empty;

        private const string formatSubject = "Recoverit_Win";

        private static string key = "<xor-key>";

        private string urlPath = "https://support.example/interface.php?m=smtpinfo";
        /// <summary>
        /// 发送完毕，sender 为发送结果 (bool)
        /// </summary>
        public event SendEmailHandler SendEmailComplete
        {
            add
            {
                this.sendEmailComplete += value;
            }
            remove
            {
                this.sendEmailComplete -= value;
            }
        }
        

        /// <summary>
        /// One WebClient is created here and reused by every CheckUrl call.
        /// </summary>
        public FeedBackToCBS()
        {

                this.webClient = new WebClient();
        }
        public delegate void SendEmailHandler(object sender, EventArgs args);
        private SendEmailHandler sendEmailComplete;
        private WebClient webClient;

        private bool Login()
        {
            if (string.IsNullOrEmpty(this.hostName))
            {
                return false;
            }
            // The fields still hold the encoded text set by ParseXml, and these lines overwrite
            // them with the decoded text. ParseXml must therefore run before Login.
            hostName = AutoCode(hostName, true);
            userName = AutoCode(userName,true);
            password = AutoCode(password,true);
            port = AutoCode(port, true);
            // Convert.ToInt32 throws FormatException when the decoded port is empty or not a
            // number.
            int nPort = Convert.ToInt32(port);
            bool bResult = true;
            // Port 25 is passed to the native Login as 25000. Every other port is passed
            // unchanged.
            if (nPort == 25)
            {
                nPort = 25000;
            }
            // Only a negative return counts as failure. Zero and positive values count as success.
            if (Login(this.hostName, this.userName, this.password, nPort) < 0)
            {
                bResult = false;
            }
            return bResult;
        }

        /// <summary>
        /// 发送信件到CBS
        /// </summary>
        public void SendMailToCBS(string userMail, string cbsMail, string content)
        {
            string affixPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "DiskInfo.zip");
            this.SendMailToCBS(userMail, cbsMail, content, affixPath);
        }


        /// <summary>
        /// 发送信件到CBS
        /// </summary>
        /// <param name="userMail">用户信箱</param>
        /// <param name="cbsMail">CBS信箱</param>
        /// <param name="content">自定义内容</param>
        /// <param name="affixPath">附件路径</param>
        public void SendMailToCBS(string userMail, string cbsMail, string content, string affixPath)
        {
            this.userMail = userMail;
            this.cbsMail = cbsMail;
            this.content = content;
            this.affixPath = affixPath;
            // The download, parse and send all run synchronously on the caller's thread. An empty
            // reply sends nothing and never raises SendEmailComplete.
            this.CheckUrl(urlPath);    

        }

        private void SendMail()
        {
            bool bResult = true;
            //登陆smtp服务器
            if (!this.Login())
            {
                bResult = false;
            }

            //设置收件人
            if (bResult)
            {
                SetAddress(this.userName, cbsMail);

                //删除附件，并添加诊断结果附件
                if (!string.IsNullOrEmpty(this.affixPath))
                {
                    RemoveAllAffix();
                    AddAffixPath(this.affixPath);
                }

                //构造smtp邮件头
                string subject = GeneratedMailHeaders(this.userMail);
                string content = string.Format("Email:{0}\r\nDescription:{1}", this.userMail, this.content);
                SetMail(subject, content);

                //发送
                if (Send() < 0)
                {
                    bResult = false;
                }
            }

            // The result travels as the sender, a boxed bool, and args is always null.
            if (this.sendEmailComplete != null)
            {
                this.sendEmailComplete(bResult, null);
            }
            //发送完毕
           
        }

        /// <summary>
        /// 生成邮件头
        /// </summary>
        private static string GeneratedMailHeaders(string userMail)
        {
            return string.Format(FeedBackToCBS.formatSubject, userMail);
        }

        /// <summary>
        /// 解码、加密
        /// </summary>
        /// <param name="value">需要解码或编码的字符串</param>
        /// <param name="decode">true:解码  false:编码</param>
        private string AutoCode(string value, bool decode)
        {
            string strData = string.Empty;
            if (decode)
            {
                //base64解码
                value = value.Replace("*", "+");
                // Base64 length must be a multiple of 4, so missing '=' padding is restored first.
                // A 10-character value gives 10 % 4 = 2, so two '=' are appended, making 12.
                int nMode = value.Length % 4;
                if (nMode != 0)
                {
                    nMode = 4 - nMode;
                    for (int i = 0; i < nMode; i++)
                    {
                        value += "=";
                    }
                }
                byte[] decData = Convert.FromBase64String(value);
                value = System.Text.Encoding.Default.GetString(decData);
            }
            // Each character is XORed with the key character at the same offset within a block of
            // key length, so the key repeats. A 10-character value with a 4-character key uses key
            // offsets 0-3, 0-3, 0-1. XOR undoes itself, so the same loop serves both directions.
            int dataLength = value.Length;
            int keyLength = FeedBackToCBS.key.Length;
            int nIndex = 0;
            System.Text.ASCIIEncoding ascii = new ASCIIEncoding();
            while (nIndex < dataLength)
            {
                for (int j = 0; j < keyLength; j++)
                {
                    if (nIndex + j >= dataLength)
                    {
                        break;
                    }
                    // ASCIIEncoding turns any non-ASCII character into '?', so only ASCII text
                    // survives the XOR unchanged.
                    int x = ascii.GetBytes(value.Substring(nIndex + j, 1))[0];
                    int y = ascii.GetBytes(FeedBackToCBS.key.Substring(j, 1))[0];
                    strData += ((char)(x ^ y)).ToString();
                }
                nIndex += keyLength;
            }
            return strData;
        }

        private void webClient_DownloadStringCompleted(object sender, DownloadStringCompletedEventArgs e)
        {
            if (e.Error != null || webClient.IsBusy)
            {
                return;
            }
            OnDone(e.Result);
        }


        public void CheckUrl(string url)
        {
            this.webClient.Encoding = Encoding.GetEncoding("UTF-8");
            string result = this.webClient.DownloadString(url);
            if (!string.IsNullOrEmpty(result))
            {
                OnDone(result);
            }
        }

        private void OnDone(string result)
        {
            XmlDocument doc = new XmlDocument();
            // No external resources are resolved while the document loads.
            doc.XmlResolver = null;
            // Only one leading character is removed, and only when it is not '<'.
            result = Regex.Replace(result, "^[^<]", "");
            using (StringReader reader = new StringReader(result))
            {
                // Malformed XML throws here, so SendMail is skipped and no completion event is
                // raised.
                doc.Load(reader);
                XmlNode node = doc.DocumentElement;
                this.ParseXml(node);
            }
            this.SendMail();
        }


        public void ParseXml(XmlNode xmlNode)
        {
            // Only direct children of the root are read, and unknown names are ignored. For a
            // repeated name the last one wins. A missing element keeps the field's previous value.
            foreach (XmlNode node in xmlNode.ChildNodes)
            {
                switch (node.Name)
                {
                    case "hostname":
                        this.hostName = node.InnerText;
                        break;
                    case "username":
                        this.userName = node.InnerText;
                        break;
                    case "password":
                        this.password = node.InnerText;
                        break;
                    case "port":
                        this.port = node.InnerText;
                        break;
                }
            }
        }
	}
}
