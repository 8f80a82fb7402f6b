/*
 * Derives product-line settings from the running application's version and reads upgrade version
 * strings from appSettings, all through static members. The product line is taken from the Build
 * part of Application.ProductVersion, and pSeries, pSeriesPw, dogname, ProInfo and version each
 * switch on it. GetConnectionStr reads an XOR-masked connection string from Script\DataBase.dat
 * and rebuilds it as a SQL Server login string. It checks the server through CheckSqlServerVersion
 * and, only on success, stores the parts in the public static fields. ServiceUrl, ProgramPath and
 * isskipverification are plain values that other code sets.
 */
using System;
using System.Windows.Forms;
using System.IO;
using ElreRia.UpgradePackage.Helpers;
using System.Configuration;

namespace ElreRia.UpgradePackage
{
    class InitProduceInfo
    {

        /// <summary>
        /// These initializers run when the class is first used. A missing key makes the indexer
        /// return null, and ToString then throws, so that first use fails with a
        /// TypeInitializationException.
        /// </summary>
        private static string newestVersion = ConfigurationManager.AppSettings["newestVersion"].ToString();
        private static string newestMVersion = ConfigurationManager.AppSettings["newestMVersion"].ToString();
        public static string newversion = ConfigurationManager.AppSettings["version"].ToString();

        #region 产品线检查 与 dog.exe名称

        public static string producename
        {
            get
            {
                Version productV = new Version(
                    Application.ProductVersion);
                if (productV.Build == 80)
                    return "A8";
                else if (productV.Build == 30)
                    return "V3";
                else if (productV.Build == 10)
                    return "V1";

                return "";
            }
        }

        /// <summary>
        /// 是否是Top版
        /// </summary>
        public static bool isTop
        {
            get
            {
                Version productV = new Version(
                    Application.ProductVersion);
                if (productV.MinorRevision == 1)
                    return true;

                return false;
            }
        }

        public static string pSeries
        {
            get
            {
                switch (producename)
                {
                    // Only A8 and V3 have a series code. V1 and unknown lines fall to "".
                    case "A8": return "611";
                    case "V3": return "612";
                    default: return "";
                }
            }
        }

        public static string pSeriesPw
        {
            get
            {
                switch (producename)
                {
                    case "A8": return "<A8_DOG_PASSWORD>";
                    case "V3": return "<V3_DOG_PASSWORD>";
                    default: return "";
                }
            }
        }

        public static string versioninfo
        {
            get
            {
                Version productV = new Version(
                    Application.ProductVersion);
                // Uses the same MinorRevision test as isTop, so this is "920" exactly when isTop
                // is true.
                if (productV.MinorRevision == 1)
                    return "920";

                return "";
            }
        }

        public static string dbtablename
        {
            get
            {
                return "D9ZTinfo";
            }
        }

        public static string newdbversion
        {
            get
            {
                return InitProduceInfo.newestVersion;
            }
        }

        public static string newdbmversion
        {
            get
            {
                return InitProduceInfo.newestMVersion;
            }
        }

        public static string dogname
        {
            get
            {
                switch (producename)
                {
                    case "A8": return "A8Dog.exe";
                    case "V3": return "V3Dog.exe";
                    case "V1": return "V1Dog.exe";
                    default: return "";
                }
            }
        }

        public static string[] version
        {
            get
            {
                // Splits the "version" setting on commas with no trimming: "5.1, 5.2" gives "5.1"
                // and " 5.2". Each known line gets the same array, and an unknown line gets a
                // single empty string.
                string[] _version = InitProduceInfo.newversion.Split(new char[] { ',' });
                switch (producename)
                {
                    case "A8": return _version;
                    case "V3": return _version;
                    case "V1": return _version;
                    default: return new string[] { "" };
                }
            }
        }

        /// <summary>
        /// 未安装对应产品线的Dog提示
        /// </summary>
        public static string proTitle
        {
            get
            {
                return "管家婆 D9 升级向导";
            }
        }

        /// <summary>
        /// 获取升级接口服务url
        /// </summary>
        public static string ServiceUrl
        {
            get;
            set;
        }

        /// <summary>
        /// 是否是终端程序
        /// </summary>
        public static bool IsTelnet
        {
            get
            {
                // True when the process runs inside a Remote Desktop (terminal server) session.
                return SystemInformation.TerminalServerSession;
            }
        }

        public static string ProgramPath
        {
            get;
            set;
        }

        /// <summary>
        /// 表示是否跳过强制检测
        /// </summary>
        public static bool isskipverification
        {
            get;
            set;
        }

        /// <summary>
        /// 产品型号
        /// </summary>
        public static string ProInfo
        {
            get
            {
                switch (producename)
                {
                    case "A8": return "2";
                    case "V3": return "1";
                    case "V1": return "4";
                    default: return "";
                }
            }
        }

        public static string server = "";
        public static string uid = "";
        public static string pwd = "";
        public static string connectionStr = "";

        /// <summary>
        /// 检测SqlServer版本应在2008以上
        /// </summary>
        /// <param name="str"></param>
        /// <returns></returns>
        public static bool CheckSqlServerVersion(string str)
        {
            // Forces the master database, so the check does not depend on any product database
            // existing.
            System.Data.SqlClient.SqlConnection conn = new System.Data.SqlClient.SqlConnection(str + ";database=master");
            try
            {
                conn.Open();
                System.Data.SqlClient.SqlCommand cmd = new System.Data.SqlClient.SqlCommand("select @@VERSION", conn);
                System.Data.SqlClient.SqlDataReader rd = cmd.ExecuteReader();
                rd.Read();
                string str1 = rd.GetString(0);
                // Takes four characters starting at offset 21 of the @@VERSION text. In "Microsoft
                // SQL Server 2008 ...", offset 21 is the "2" of "2008". If that slice is not a
                // number, int.Parse throws and the catch returns false.
                str1 = str1.Substring(21, 4);
                if (int.Parse(str1) < 2008)
                {
                    rd.Close();
                    conn.Close();
                    return false;
                }
                else
                {
                    rd.Close();
                    conn.Close();
                    return true;
                }
            }
            catch
            {
                // A failure to connect, query or parse counts as an unsupported server. Closing
                // the connection also ends an open reader.
                conn.Close();
                return false;
            }
        }

        /// <summary>
        /// 返回数据库连接字符串
        /// </summary>
        /// <returns></returns>
        public static string GetConnectionStr()
        {
            // Resolved against the application base directory, not the current directory. A
            // missing file returns "" and leaves the static fields unchanged.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Script\\DataBase.dat");
            if (!File.Exists(file)) return "";

            byte[] bytes;
            using (Stream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                bytes = new byte[stream.Length];
                stream.Read(bytes, 0, bytes.Length);
            }

            int length = bytes.Length;
            // Only the bytes before the first carriage return (13) are used. For a file holding
            // "abc\r\n", length becomes 3.
            for (int i = 0; i < bytes.Length; i++)
            {
                if (13 == bytes[i])
                {
                    length = i;
                    break;
                }
            }

            for (int i = 0; i < length; i++)
            {
                // XOR with 128 flips the top bit of each byte. Applying it a second time restores
                // the byte, so the file stores each character with bit 7 toggled.
                bytes[i] = (byte)(bytes[i] ^ 128);
            }

            // Encoding.Default is the system ANSI code page on .NET Framework, so the result
            // depends on the machine's locale.
            string enStr = System.Text.Encoding.Default.GetString(bytes, 0, length);
            string server1 = enStr.Replace("Provider=SQLOLEDB.1;", "");
            // Splitting on ';' gives the "key=value" parts. Each is cut at its first '=' only, so
            // a password holding '=' stays whole.
            string[] str = server1.Split(new char[] { ';' });
            string pwd = string.Empty;
            string server = string.Empty;
            string uid = string.Empty;
            for (int i = 0; i < str.Length; i++)
            {
                string[] pair = str[i].Split(new char[] { '=' }, 2);
                // Only the "password" key is trimmed. "user id" and "data source" must match
                // exactly after lowercasing, so a key with a leading space is not picked up.
                if (pair[0].ToLower().Trim() == "password") pwd = pair[1];
                if (pair[0].ToLower() == "user id") uid = pair[1];
                if (pair[0].ToLower() == "data source") server = pair[1];
            }

            string localstr;
            try
            {
                // For Data Source=srv, User ID=sa and Password=x this gives
                // "server=srv;uid=sa;pwd=x". A key that was not found leaves an empty value.
                localstr = "server=" + server + ";uid=" + uid + ";pwd=" + pwd;
                if (!InitProduceInfo.CheckSqlServerVersion(localstr)) return "";

                // The shared static fields are set only after the version check passes, so a
                // rejected server leaves their earlier values in place.
                InitProduceInfo.server = server;
                InitProduceInfo.uid = uid;
                InitProduceInfo.pwd = pwd;
                InitProduceInfo.connectionStr = localstr;

                return localstr;
            }
            catch
            {
                return "";
            }
        }
        #endregion
    }
}
