/*
 * Reads and writes a Windows INI file through the kernel32 profile-string functions, passing the
 * Path set at construction on every call. Reads go through a 255-character buffer, so longer
 * stored values come back cut short. The string and int reads fall back to the caller's default
 * when the key is missing or empty, while the byte read hands back the raw buffer.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace diskfeedback
{
    public class IniFile
    {
        /// <summary>
        /// Public field, so changing it sends later reads and writes to a different file.
        /// </summary>
        public string Path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string defVal, StringBuilder retVal, int size, string filePath);

        [DllImport("kernel32")]

        private static extern int GetPrivateProfileString(string section, string key, string defVal, Byte[] retVal, int size, string filePath);

        /// <summary>
        /// 构造方法
        /// </summary>
        public IniFile(string path)
        {
            Path = path;
        }

        /// <summary>
        ///  写入INI文件
        /// </summary>
        /// <param name="section">小节</param>
        /// <param name="key">键</param>
        /// <param name="iValue">值</param>
        public void IniWriteValue(string section, string key, string iValue)
        {
            // WritePrivateProfileString creates the section and key when they are absent, and its
            // result is not checked.
            IniFile.WritePrivateProfileString(section, key, iValue, this.Path);
        }

        /// <summary>
        /// 读出INI文件
        /// </summary>
        /// <param name="section">小节名称</param>
        /// <param name="key">键名称</param>
        public string IniReadValue(string section, string key, string defaultValue)
        {
            //读出字符时的缓冲区
            StringBuilder retVal = new StringBuilder(255);
            // The empty-string default makes a missing key read as empty, which is what triggers
            // defaultValue below.
            IniFile.GetPrivateProfileString(section, key, "", retVal, 255, this.Path);
            string rets = retVal.ToString();
            if (string.IsNullOrEmpty(rets))
            {
                return defaultValue;
            }
            return rets;
        }


        /// <summary>
        /// 读出INI文件
        /// </summary>
        /// <param name="section">小节名称</param>
        /// <param name="key">键名称</param>
        public int IniReadValue(string section, string key, int defaultValue)
        {
            //读出字符时的缓冲区
            StringBuilder retVal = new StringBuilder(255);
            IniFile.GetPrivateProfileString(section, key, "", retVal, 255, this.Path);
            string rets = retVal.ToString();
            if (string.IsNullOrEmpty(rets))
            {
                return defaultValue;
            }
            // Convert.ToInt32 throws FormatException for non-numeric text and OverflowException
            // outside the Int32 range, and neither is caught here.
            return Convert.ToInt32(rets);
        }

        /// <summary>
        /// 读出INI文件
        /// </summary>
        /// <param name="section">小节名称</param>
        /// <param name="key">键名称</param>

        public Byte[] IniReadValues(string section, string key)
        {
            Byte[] temp = new Byte[255];
            // The returned array is always 255 bytes. Bytes past the copied text stay zero, and
            // the copied length returned by the call is discarded.
            IniFile.GetPrivateProfileString(section, key, "", temp, 255, this.Path);
            return temp;
        }
    }
}
