/*
 * Entry point that reads the -G, -E and -C switches into a static ActiveParam. When urlValue is
 * not the empty string, it runs CheckUpdte before passing the email and content to SendMailToCBS.
 * CheckUpdte looks up a PID in Customization.xml for the language named in an ini file beside the
 * executable, then requests two redirect addresses built from that PID. It writes "1" or "0" to
 * the ini for each, depending on whether that address lands on a fixed guide page. Failures inside
 * CheckUpdte are swallowed, so the feedback call still runs.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml;

namespace diskfeedback
{
	class Program
	{
        /// <summary>
        /// Shared by ParseInputArgs and Main. Its string fields start as null, not empty, until a
        /// switch sets them.
        /// </summary>
        private static ActiveParam activeParam;

		/// <summary>
		/// 解析输入的参数
		/// </summary>
        private static bool ParseInputArgs(string[] args)
		{
            if (args == null)
            {
                return false;
            }
            CommandArgs keyValue = CommandLine.Parse(args);
            // Returns false when no switch was parsed, for example when the arguments are only
            // plain words, and Main then exits without doing anything.
            if (keyValue == null || keyValue.ArgPairs == null || keyValue.ArgPairs.Count <= 0)
            {
                return false;
            }

			if (keyValue.ArgPairs.ContainsKey("G"))
			{
				activeParam.urlValue = keyValue.ArgPairs["G"];
			}
			if (keyValue.ArgPairs.ContainsKey("E"))
			{
				activeParam.userEmail = keyValue.ArgPairs["E"];
			}
			try
			{
                if (keyValue.ArgPairs.ContainsKey("C"))
                {
                    activeParam.content = keyValue.ArgPairs["C"];
                }
			}
			catch
			{
				activeParam.content = "";
			}  
			
			return true;
		}

        private static void CheckUpdte()
       {
           // Any exception from the ini path, a missing or malformed Customization.xml, or a node
           // without a name attribute is discarded, and any ini write not yet reached is skipped.
           try
           {
               IniFile ini = new IniFile(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "GalvoRia.ini"));
               // The Default key under Language is read with "English" as its fallback, and
               // ReadPID maps that text to a code through GetLanguage.
               string PId = ReadPID(ini.IniReadValue("Language", "Default", "English"));
               string activeStatus = "0";
               string url = string.Format("http://redirect.example/go.php?pid={0}&m=c8", PId);
               string result = HttpHelper.Instance.Get(url);
               // Compares the final address after redirects, with only the result lowercased. An
               // empty result from a failed request leaves the status at "0".
               if (result.ToLower() == "https://product.example/guide.html")
               {
                   activeStatus = "1";
               }
               ini.IniWriteValue("DiskFeedBack", "DiskFeedback", activeStatus);

               // Reset so the second probe starts from "0" whatever the first one found.
               activeStatus = "0";
               string url2 = string.Format("http://redirect.example/go.php?pid={0}&m=c11", PId);
               string result2 = HttpHelper.Instance.Get(url2);
               if (result2.ToLower() == "https://product.example/guide.html")
               {
                   activeStatus = "1";
               }
               ini.IniWriteValue("Questionnaire", "Questionnaire", activeStatus);

           }
           catch
           {

           }
       }

        //获取PID
        private static string ReadPID(string strLanguage)
        {
            string strPID = "4134";
            string strCustomPath = Path.GetDirectoryName(Application.ExecutablePath);
            strCustomPath = Path.Combine(strCustomPath, "Customization.xml");

            XmlDocument xmlDoc = new XmlDocument();
            // A null XmlResolver stops Load from fetching external DTDs or entities.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(strCustomPath);
            XmlNode customNodeList = xmlDoc.SelectSingleNode("CustomizationSetting/Languages");
            if (customNodeList == null)
            {
                return strPID;
            }

            string strLanguageCode = GetLanguage(strLanguage);
            // Finds the Languages child whose name attribute equals the code, then searches its
            // Settings children and returns the text of the first entry named PID. If nothing
            // matches, the default above is returned.
            foreach (XmlNode node in customNodeList.ChildNodes)
            {
                if (node.Attributes["name"].InnerText != strLanguageCode)
                {
                    continue;
                }
                foreach (XmlNode node1 in node.ChildNodes)
                {
                    if (node1.Name != "Settings")
                    {
                        continue;
                    }
                    foreach (XmlNode node2 in node1.ChildNodes)
                    {
                        if (node2.Attributes["name"].InnerText == "PID")
                        {
                            strPID = node2.InnerText;
                            return strPID;
                        }
                    }
                }
            }
            return strPID;
        }

        private static string GetLanguage(string strLanguage)
        {
            // These are substring matches tried in order, so the first listed language found in
            // the text wins. Anything unmatched falls back to "ENG".
            if (strLanguage.Contains("English"))
            {
                return "ENG";
            }
            if (strLanguage.Contains("German"))
            {
                return "DEU";
            }
            if (strLanguage.Contains("French"))
            {
                return "FRA";
            }
            if (strLanguage.Contains("Japanese"))
            {
                return "JPN";
            }
            if (strLanguage.Contains("Italiano"))
            {
                return "ITA";
            }
            if (strLanguage.Contains("Spanish"))
            {
                return "ESP";
            }
            if (strLanguage.Contains("Portuguese"))
            {
                return "PTG";
            }
            if (strLanguage.Contains("Netherland"))
            {
                return "NLD";
            }
            if (strLanguage.Contains("Arab"))
            {
                return "ARG";
            }
            if (strLanguage.Contains("Korean"))
            {
                return "KOR";
            }

            return "ENG";
        }



		private static void Main(string[] args)
		{
			if (!ParseInputArgs(args))
			{
				return;
			}
            if (activeParam.urlValue != "")
            {
                CheckUpdte();
            }

			string cbsEmail = "feedback@service.example";

			FeedBackToCBS feedBack = new FeedBackToCBS();
			feedBack.SendMailToCBS(activeParam.userEmail, cbsEmail, activeParam.content);
		}
	}


    public struct ActiveParam
    {
        public string urlValue;
        public string userEmail;
        public string content;
    }
}
