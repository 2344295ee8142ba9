/*
 * Binds a workstation secret to this machine's Ethernet adapters, and later proves it from the
 * same hardware. PreCheckSetMk checks that the two per-host files, <host>_machine.dat and
 * <host>_workstation.dat, can grow, and then empties both. SetAES256MK appends the workstation id
 * to the second file. It then appends the secret to the first, once per Ethernet adapter, each
 * copy encrypted under a key derived from that adapter's MAC address. GetMKToNg7 rebuilds each
 * adapter's key and takes the first machine line that decrypts. It returns the id joined by a
 * colon to a SHA-256 digest of that result, so SetAES256MK and GetMKToNg7 must derive keys in
 * exactly the same way.
 */
using log4net;
using ng2app;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace DeviceId
{
    /// <summary>
    /// All members are static and keep no state between calls. The only state the registration
    /// methods share is the two files under Config.PROGRAM_MAIN_PATH.
    /// </summary>
    public class DeviceIdAesMK
    {
        //mac encryption salt
        private static readonly byte[] macSalt = Encoding.ASCII.GetBytes("MAC_SALT_PLACEHOLDER");

        private static readonly log4net.ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// SCAN 註冊
        /// </summary>
        /// <param name="host"></param>
        /// <param name="mkey"></param>
        /// <returns></returns>
        public static string SetAES256MK(string host, string mkey) {
            // mkey is expected as "workstationId:secret", split at the first colon. A key without
            // a colon is refused, as an empty one, before the workstation file is written.
            CheckHostFileName(host);
            string value = "";
            // Because IndexOf finds the first colon, "a:b:c" gives the id "a" and the secret
            // "b:c", while "a:" gives an empty secret.
            int workStationSplit = mkey.IndexOf(":");
            string gMk = "";

            String projectDir = Config.PROGRAM_MAIN_PATH;

            String tempPath = host + "_machine.dat";
            System.IO.Directory.CreateDirectory((projectDir));
            projectDir = Path.Combine(projectDir, tempPath);

            // The machine file is created empty before mkey is checked, so an early error return
            // can leave it in place. GetMKToNg7 still treats a zero-length file as unregistered.
            if (!File.Exists(projectDir))
            {
                var fsSteam = File.Create(projectDir);
                fsSteam.Close();
            }

            // Errors are returned as message text, not thrown, so callers must compare the
            // returned string to tell success from failure.
            if (mkey.Equals("")) {
                return "工作站驗證碼不能為空";
            }
            if (workStationSplit < 0) {
                return "工作站驗證碼格式錯誤";
            }

            projectDir = Config.PROGRAM_MAIN_PATH;
            tempPath = host + "_workstation.dat";
            projectDir = Path.Combine(projectDir, tempPath);

            if (!File.Exists(projectDir))
            {
                var fsSteam = File.Create(projectDir);
                fsSteam.Close();
            }

            // AppendText adds a line and never replaces the file, so a repeated registration keeps
            // older ids above the new one. GetMKToNg7 reads only the first line.
            var wsw = File.AppendText(Config.PROGRAM_MAIN_PATH + host + "_workstation.dat");
            wsw.WriteLine(mkey.Substring(0, workStationSplit));
            wsw.Flush();
            wsw.Close();

            // Only NetworkInterfaceType.Ethernet adapters count, whatever their operational
            // status. If there are none, no machine line is written, yet the completion text is
            // still returned.
            NetworkInterface[] netWork = NetworkInterface.GetAllNetworkInterfaces();
            List<string> macValuesList = new List<string>();
            foreach (NetworkInterface nic in netWork)
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    macValuesList.Add(nic.GetPhysicalAddress().ToString());
                }
            }

            var osw = File.AppendText(Config.PROGRAM_MAIN_PATH + host + "_machine.dat");
            for (int i = 0; i < macValuesList.Count; i++)
            {
                value = macValuesList[i];
                // The MAC text from PhysicalAddress.ToString is 12 uppercase hex digits with no
                // separators, and it serves as the HMAC key. The 64-character lowercase hex result
                // is the passphrase for aesEncryptBase64.
                string key = HMACSHA256(Encoding.ASCII.GetString(macSalt), value);
                // Each line holds the same secret under a different adapter's key, so one original
                // adapter still present at lookup is enough. If encryption fails, an empty string
                // comes back and is written as an empty line.
                gMk = aesEncryptBase64(mkey.Substring(workStationSplit + 1), key);

                osw.WriteLine(gMk);

            }
            osw.Flush();
            osw.Close();


            return "SET-MK完成";
        }

        /// <summary>
        /// 寫入預檢：確認 machine 與 workstation 檔案可寫入，完成後清空
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public static string PreCheckSetMk(string host) {
            // A host with a path separator or another invalid file-name character throws here,
            // before any file is created.
            CheckHostFileName(host);
            NetworkInterface[] netWork = NetworkInterface.GetAllNetworkInterfaces();
            List<string> macValuesList = new List<string>();
            foreach (NetworkInterface nic in netWork)
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    macValuesList.Add(nic.GetPhysicalAddress().ToString());
                }
            }
            // Throws EthernetNotFoundException when no Ethernet adapter exists, because
            // SetAES256MK could derive no key and would write no machine line.
            if (macValuesList.Count < 1)
            {
                logger.Info("找不到有線網路(Ethernet)網路卡");
                throw new EthernetNotFoundException("找不到有線網路(Ethernet)網路卡");
            }

            String projectDir = Config.PROGRAM_MAIN_PATH;
            String tempPath = host + "_machine.dat";
            String filePath = Path.Combine(projectDir, tempPath);

            String tempPath1 = host + "_workstation.dat";
            String filePath1 = Path.Combine(projectDir, tempPath1);

            long tempLength = 0;
            long oriLength = 0;

            // Twenty CRLF pairs make 40 characters, and WriteLine adds one more CRLF, so each file
            // should grow by 42 bytes. The check below requires at least 40.
            string content = "\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n\r\n";
            Directory.CreateDirectory(projectDir);
            try
            {
                if (!File.Exists(filePath))
                {
                    var fsSteam = File.Create(filePath);
                    fsSteam.Close();
                }

                if (!File.Exists(filePath1))
                {
                    var fsSteam1 = File.Create(filePath1);
                    fsSteam1.Close();
                }
                // Lengths are taken before writing, so content already in the files does not count
                // towards the growth check.
                tempLength = new FileInfo(filePath1).Length;

                oriLength = new FileInfo(filePath).Length;
                using (StreamWriter osw = File.AppendText(filePath1))
                {
                    osw.WriteLine(content);
                    osw.Flush();
                }


                using (StreamWriter osw3 = File.AppendText(filePath))
                {
                    osw3.WriteLine(content);
                    osw3.Flush();
                }
            }
            catch (Exception e)
            {
                // Any failure to create or append is logged with its cause and rethrown as
                // CreateMKFileException.
                logger.Error("PreCheckSetMk創建檔案失敗", e);
                throw new CreateMKFileException("PreCheckSetMk創建檔案失敗");
            }
            

            Int64 lengthAfter1 = 0L;
            Int64 lengthAfter2 = 0L;

            lengthAfter1 = new FileInfo(filePath1).Length;
            lengthAfter2 = new FileInfo(filePath).Length;

            // Take a file holding 10 bytes that reaches only 30: its growth of 20 is below 40, so
            // this throws. The test lines then stay in both files, because the truncation below is
            // skipped.
            if (lengthAfter1 - tempLength < content.Length || lengthAfter2 - oriLength < content.Length)
            {
                logger.Info("PreCheckSetMk檔案讀取資料長度不符合");
                throw new SetMkPCFileLengthException("PreCheckSetMk檔案讀取資料長度不符合");
            }

            // CreateText truncates, so both files end at zero length, removing the test lines and
            // any earlier registration. GetMKToNg7 then reports the workstation as unregistered
            // until SetAES256MK writes again.
            using (StreamWriter osw2 = File.CreateText(filePath1))
            {
                osw2.Write("");
                osw2.Flush();
            }
            using (StreamWriter osw4 = File.CreateText(filePath))
            {
                osw4.Write("");
                osw4.Flush();
            }

            return "PRE-CHECK-SET-MK完成";
        }
        /// <summary>
        /// getworkstationid 取得workstationid並加密給網路傳輸
        /// </summary>
        /// <param name="host"></param>
        /// <returns></returns>
        public static string GetMKToNg7(string host) {
            CheckHostFileName(host);
            string value = "";
            string enValue = "";
            string line, line1, mkValue, machineId = "";

            String projectDir = Config.PROGRAM_MAIN_PATH;

            String tempPath = host + "_machine.dat";
            Directory.CreateDirectory((projectDir));
            projectDir = Path.Combine(projectDir, tempPath);
            // A missing or zero-length file counts as unregistered, and the result is a message
            // rather than an exception. The machine file is checked first.
            if (!File.Exists(projectDir) || new FileInfo(projectDir).Length == 0)
            {
                logger.Info("工作站尚未註冊，請先執行註冊作業");
                return "工作站尚未註冊，請先執行註冊作業";
            }

            projectDir = Config.PROGRAM_MAIN_PATH;
            tempPath = host + "_workstation.dat";
            projectDir = Path.Combine(projectDir, tempPath);
            if (!File.Exists(projectDir) || new FileInfo(projectDir).Length == 0)
            {
                logger.Info("工作站尚未註冊，請先執行註冊作業");
                return "工作站尚未註冊，請先執行註冊作業";
            }

            // The adapter order from GetAllNetworkInterfaces decides which key is tried first. It
            // does not change the result, because any line that decrypts is accepted.
            NetworkInterface[] netWork = NetworkInterface.GetAllNetworkInterfaces();
            List<string> macValuesList = new List<string>();
            foreach (NetworkInterface nic in netWork)
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                {
                    macValuesList.Add(nic.GetPhysicalAddress().ToString());
                }
            }


            mkValue = "";

            StreamReader msr1 = new StreamReader(Config.PROGRAM_MAIN_PATH + host+ "_workstation.dat");
            // trueLine never changes, so only the first line becomes machineId, although the loop
            // still reads the file to its end.
            int trueLine = 1, lineCount = 0;
            //machineId
            while ((line = msr1.ReadLine()) != null)
            {
                //machineId
                lineCount++;
                if (trueLine == lineCount)
                {
                    machineId = line;
                }
            }
            msr1.Close();
            string aesValue = "";
            bool find = false;

            for (int j = 0; j < macValuesList.Count; j++)
            {
                int lineCount1 = 0;
                int index = j + 1;

                StreamReader msr = new StreamReader(Config.PROGRAM_MAIN_PATH + host + "_machine.dat");
                value = macValuesList[j];

                string key = HMACSHA256(Encoding.ASCII.GetString(macSalt), value);


                while ((line1 = msr.ReadLine()) != null)
                {
                    lineCount1++;
                    enValue = line1;
                    mkValue = aesDecryptBase64(enValue, key, j, lineCount1);
                    // An empty result means decryption failed, so the next line is tried. A secret
                    // registered as empty ("id:") also decrypts to empty, so it is never found.
                    if (mkValue.Equals(""))
                    {
                        continue;
                    }
                    else
                    {
                        // The secret itself is never returned, only the 44-character Base64
                        // SHA-256 of the Base64 text that aesDecryptBase64 produced.
                        aesValue = SHA256(mkValue);
                        find = true;
                        break;
                    }
                }
                msr.Close();
                if (find)
                {
                    break;
                }
            }
            // Reached when no current Ethernet key opens any line, for example after every
            // registered adapter has been replaced.
            if (!find)
            {
                logger.Info("machine.dat找不到原註冊的有線網路(Ethernet)網路卡，請重新註冊");
                return "machine.dat找不到原註冊的有線網路(Ethernet)網路卡，請重新註冊";
            }

            // The result has the same "id:secret" shape that SetAES256MK accepts, with the digest
            // in place of the secret.
            string getMKData = machineId + ":" + aesValue;

            // enValue holds the line that decrypted; if that line is empty, an empty string is
            // returned instead of the pair.
            if (enValue.Equals(""))
            {
                return enValue;
            }

            return getMKData;
        }



        /// <summary>
        /// host 作為檔名的一部分，不可含有路徑或無效的檔名字元
        /// </summary>
        /// <param name="host"></param>
        private static void CheckHostFileName(string host)
        {
            // A null host passes, and concatenation then yields "_machine.dat" and
            // "_workstation.dat". Separators such as '/' or '\\' are among the invalid characters,
            // so host always stays one file name.
            if (host != null && host.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Invalid host name.", nameof(host));
            }
        }

        public static string GetIP()
        {
            String result = "127.0.0.1";
            foreach (NetworkInterface item in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (item.OperationalStatus == OperationalStatus.Up)
                {
                    if ((!item.Description.ToLower().Contains("virtual")) && (item.NetworkInterfaceType != NetworkInterfaceType.Loopback))
                    {
                        if (item.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                        {
                            IPInterfaceProperties ip = item.GetIPProperties();
                            foreach (var addr in ip.UnicastAddresses)
                            {
                                if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(addr.Address))
                                {
                                    result = addr.Address.ToString();
                                }
                            }
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// SHA256
        /// </summary>
        /// <param name="SourceStr"></param>
        /// <returns></returns>
        public static string SHA256(string SourceStr)
        {
            SHA256 sha256 = new SHA256CryptoServiceProvider();//建立一個SHA256
            // Encoding.Default is the system ANSI code page on .NET Framework, so non-ASCII input
            // gives different bytes than the UTF-8 used elsewhere in this class. The 32-byte
            // digest becomes 44 Base64 characters.
            byte[] source = Encoding.Default.GetBytes(SourceStr);//將字串轉為Byte[]
            byte[] crypto = sha256.ComputeHash(source);//進行SHA256加密
            string result = Convert.ToBase64String(crypto);//把加密後的字串從Byte[]轉為字串
            return result;
        }

        /// <summary>
        /// 加密(使用Base64格式)
        /// </summary>
        /// <param name="SourceStr">原始內容</param>
        /// <param name="CryptoKey"></param>
        /// <returns>加密後</returns>
        public static string aesEncryptBase64(string SourceStr, string CryptoKey)
        {
            string encryptRet = "";
            try
            {
                var aesProvider = new AesCryptoServiceProvider();
                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                // The AES-256 key is the 32-byte SHA-256 of the passphrase's UTF-8 bytes, and the
                // IV is the first 16 bytes of that same hash (btKey repeats the computation). So a
                // given passphrase always yields the same key and IV, with the provider's default
                // CBC mode and PKCS7 padding.
                var keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(CryptoKey));
                //取出 Byte 陣列
                byte[] btKey = sha.ComputeHash(Encoding.UTF8.GetBytes(CryptoKey));
                byte[] tempIV = new byte[btKey.Length / 2];

                Array.Copy(btKey, tempIV, btKey.Length / 2);
                aesProvider.Key = keyBytes;
                aesProvider.IV = tempIV;
                //加密字串
                var sourceBytes = Encoding.UTF8.GetBytes(SourceStr);
                using (var memStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memStream, aesProvider.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    // 寫入資料流
                    cryptoStream.Write(sourceBytes, 0, sourceBytes.Length);
                    cryptoStream.FlushFinalBlock();
                    // ToArray is read only after FlushFinalBlock, because the padded last block
                    // reaches memStream only then.
                    encryptRet = Convert.ToBase64String(memStream.ToArray());
                }
            }
            catch (Exception e)
            {

                // Any failure is logged and returns an empty string instead of throwing.
                logger.Error(" AESEncrypt MK fail", e);
            }

            return encryptRet;
        }

        /// <summary>
        /// HMACSHA256
        /// </summary>
        /// <param name="message"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private static string HMACSHA256(string message, string key)
        {
            // Both inputs are encoded as UTF-8. The 32-byte MAC becomes 64 lowercase hex
            // characters once BitConverter's dashes are removed.
            UTF8Encoding UTF = new UTF8Encoding();
            byte[] hashKey = UTF.GetBytes(key);
            byte[] hashMessage = UTF.GetBytes(message);
            using (HMACSHA256 hmac = new HMACSHA256(hashKey))
            {
                byte[] hash = hmac.ComputeHash(hashMessage);
                return BitConverter.ToString(hash).Replace("-", "").ToLower();
            }
        }
        /// <summary>
        /// java HmacSHA512 
        /// </summary>
        /// <param name="clearMessage"></param>
        /// <param name="secretKeyString"></param>
        /// <returns></returns>
        protected static string HmacSha512(string clearMessage, string secretKeyString)
        {
            Encoding enc = Encoding.UTF8;
            byte[] clearMessageStrBytes = enc.GetBytes(clearMessage);
            // The HMAC key is the UTF-8 of the secret's Base64 text, not the secret's own bytes;
            // for "ab" it is the bytes of "YWI=". The output is 128 lowercase hex characters.
            string base64Key = Convert.ToBase64String(enc.GetBytes(secretKeyString)); // Key也要是Base64
            byte[] key = enc.GetBytes(base64Key);
            HMACSHA512 hmac = new HMACSHA512(key);
            byte[] hash = hmac.ComputeHash(clearMessageStrBytes);
            string returnHashStr = BitConverter.ToString(hash).Replace("-", "");
            return returnHashStr.ToLower(); // BitConverter will give Upper-case Hex string, force to make it lowercase
        }



        /// <summary>
        /// 解密(使用Base64格式)
        /// </summary>
        /// <param name="SourceStr">加密過的文字</param>
        /// <param name="CryptoKey"></param>
        /// <param name="idx"></param>
        /// <param name="position"></param>
        /// <returns>解密後</returns>
        public static string aesDecryptBase64(string SourceStr, string CryptoKey, int idx, int position)
        {
            // idx arrives as GetMKToNg7's 0-based adapter index and is logged 1-based, like
            // position. So "2-3" in a log entry means the second adapter's key on the third line.
            idx++;

            String value = "";
            try
            {
                var aesProvider = new AesCryptoServiceProvider();

                SHA256CryptoServiceProvider sha = new SHA256CryptoServiceProvider();
                // The key and IV must be derived exactly as in aesEncryptBase64, or no line
                // written by SetAES256MK decrypts.
                var keyBytes = sha.ComputeHash(Encoding.UTF8.GetBytes(CryptoKey));

                byte[] btKey = sha.ComputeHash(Encoding.UTF8.GetBytes(CryptoKey));
                byte[] tempIV = new byte[btKey.Length / 2];
                //建立 IV
                Array.Copy(btKey, tempIV, btKey.Length / 2);
                aesProvider.Key = keyBytes;
                aesProvider.IV = tempIV;

                var srcBytes = Convert.FromBase64String(SourceStr);
                using (var memStream = new MemoryStream())
                using (var cryptoStream = new CryptoStream(memStream, aesProvider.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    // 寫入資料流
                    cryptoStream.Write(srcBytes, 0, srcBytes.Length);
                    cryptoStream.FlushFinalBlock();

                    // The plaintext bytes are Base64-encoded rather than decoded as text, so the
                    // secret "abc" comes back as "YWJj".
                    value = Convert.ToBase64String(memStream.ToArray());
                    logger.Info(idx + "-" + position + " Decrypt MK success");
                }
            }

            catch (Exception e)
            {
                // Bad Base64, or a padding error under a wrong key, lands here. The empty value
                // left behind tells GetMKToNg7 to try the next line.
                logger.Error(idx + "-" + position + " Decrypt MK fail", e);
            }
            return value;
        }
    }
}
