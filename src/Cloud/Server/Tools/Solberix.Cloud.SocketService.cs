/*
 * Runs a Windows service that listens on a TCP port for text lines asking it to wake a machine on
 * the network. Main passes the type to pinService.Run, whose worker thread calls InitConfiguration
 * once. InitConfiguration reads wol_config.xml, sets the port, the debug flag and an optional
 * external program, and then starts a TCPListener wired to SocketReceived. Each line of the form
 * {WOL}{ip}{mac} is handled in one of two ways: WakeUp builds and broadcasts a magic packet, or,
 * when a program path is configured, Execute starts that program with the addresses filled into
 * its argument template. Each handled line gets a reply of "OK" or "0", and the connection is read
 * again afterwards.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.ServiceProcess;
using System.Text;
using System.Security.Cryptography;
using System.Net;
using System.Net.Sockets;
using System.IO;
using Solberix.Cloud.Server.Tools;
using System.Xml;

namespace Solberix.Cloud.Server.Tools
{
    static class Program
    {
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        static void Main()
        {
            // pinService.Run creates the instance and handles the install and uninstall switches.
            // It only enters the service dispatcher when no switch was given and the required
            // names are set.
            pinService.Run(typeof(CloudListenerService));
        }
    }

    public partial class CloudListenerService : pinService
    {

        #region Constants
        /// <summary>
        /// This is only a default. If the port attribute cannot be read, InitConfiguration returns
        /// false before it creates the listener, so the listener always uses the configured value.
        /// </summary>
        private int listenerPort = 8080;

        /// <summary>
        /// When this stays empty, SocketReceived sends the magic packet itself instead of starting
        /// a program. It stays empty when the wolexe element or its path attribute is missing.
        /// </summary>
        private string wolExePath = "";
        /// <summary>
        /// Argument template in which {MAC} and {IP} are replaced by the request's values. If the
        /// path attribute exists but params does not, the path is kept and this stays empty.
        /// </summary>
        private string wolExeParams = "";


        #endregion

        #region Konfigurationsvariabeln

        /// <summary>
        /// Passed to sc.exe by pinService, and also used there as the registry key name and the
        /// event log source.
        /// </summary>
        public override string ServiceInstallName
        {
            get
            {
                 return "WOLService";
            }
        }
        
        public override string ServiceDisplayName
        {
            get
            {
                return "Solberix pinRemote WOL Service";
            }
        }

        public override string ServiceDescription
        {
            get { return "Solberix WOL Service for pinRemote"; }
        }

        /// <summary>
        /// pinService uses this to name a machine-wide mutex, so that only one process with this
        /// value runs its main loop.
        /// </summary>
        public override string ServiceGUID
        {
            get { return "9226B441-AFE4-4869-9CAA-82C3CE655C1A"; }
        }
        
        /// <summary>
        /// Set from the wollog element; only the text "1" enables it. While it is false, LogAlways,
        /// LogApplication and LogTest write nothing, so any message logged before the flag is read
        /// is lost.
        /// </summary>
        static Boolean debug = false;
        #endregion

        /// <summary>
        /// Created only after configuration succeeds, and null otherwise, which is why OnStop
        /// checks it.
        /// </summary>
        private TCPListener serversocket;

        /// <summary>
        /// Benötigt für die Encrypt Methode
        /// </summary>
        private byte[] k = {
	        0, 0, 0, 0, 0, 0, 0, 0
        };
        private byte[] k2 = {
		    0, 0, 0, 0, 0, 0, 0, 0
        };
        protected System.Threading.Mutex readWriteMutex = new System.Threading.Mutex();

        /// <summary>
        /// sync für die logs
        /// </summary>
        protected object locklog = new object();

        
        

        #region Constructors, Destructors ________________________________

        /// <summary>
        /// Constructor
        /// </summary>
        public CloudListenerService()
        {
            // The designer part sets ServiceBase.ServiceName here. The name sc.exe installs under
            // comes from ServiceInstallName instead.
            InitializeComponent();

                           
        }

        #endregion Constructors ...............................          
        
        #region service control
        /// <summary>
        ///  called on each cycle of the service main loop
        /// </summary>
        protected override void OnProcessOneStep()
        {
            // No per-cycle work is needed, because the listener runs on its own accept and read
            // threads.
            base.OnProcessOneStep();
        }

        /// <summary>
        /// Gibt den Server Dienst (die Lauschmimik) frei
        /// </summary>
        protected override void OnStop()
        {
            // The base call signals the main loop to end. Stopping the listener sets its terminate
            // event, which ends the accept loop and any pending read loop at their next check.
            base.OnStop();
            if (serversocket != null)
            {
                serversocket.Stop();
            }
            LogAlways("Stop");
            
                
        }


        protected override Boolean InitConfiguration()
        {
            // Overrides pinService's 1000 ms default. The loop starts using it from its second
            // cycle, since the first wait is fixed at 1 ms.
            ServiceDelayMilliseconds = 25;
            String scriptPath = "";

            XmlDocument doc = new XmlDocument();

            try
            {
                DirectoryInfo parentDir;

                // Looks next to the executable first, then in the parent folder. StartupPath
                // always ends in a backslash, so the load below names the same file as this check.
                if (File.Exists(CheckBackSlash(pinService.StartupPath) + "wol_config.xml"))
                {
                    doc.Load(pinService.StartupPath + "wol_config.xml");
                    scriptPath = CheckBackSlash(pinService.StartupPath);
                }
                else
                {
                    // For example, a startup folder of C:\svc\bin\ gives C:\svc\ after
                    // CheckBackSlash. At a drive root Parent is null, and the resulting exception
                    // makes configuration fail.
                    parentDir = new DirectoryInfo(CheckBackSlash(pinService.StartupPath)).Parent;
                    scriptPath = CheckBackSlash(parentDir.FullName);

                    if (File.Exists(scriptPath + "wol_config.xml"))
                    {
                        doc.Load(scriptPath + "wol_config.xml");
                    }
                    else
                    {
                        LogAlways("InitConfiguration:  wol_config.xml not found!");
                        return false;
                    }
                }

                // get debug property
                XmlNodeList nodes;
                nodes = doc.GetElementsByTagName("wollog");
                // If the wollog element is missing, nodes[0] is null and InnerText throws; the
                // outer catch then returns false.
                debug = nodes[0].InnerText == "1";

                // read port that should be listened
                nodes = doc.GetElementsByTagName("wolservice");
                // Convert.ToInt32 throws on a missing or non-numeric attribute, which also ends
                // configuration with false.
                listenerPort = Convert.ToInt32(nodes[0].Attributes["port"].Value);

                //get remote execution parameters
                try
                {
                    // This inner try makes the wolexe element optional: a missing element leaves
                    // both values as they were.
                    nodes = doc.GetElementsByTagName("wolexe");
                    wolExePath = nodes[0].Attributes["path"].Value;
                    wolExeParams = nodes[0].Attributes["params"].Value;
                }
                catch
                {

                }
            }
            catch (Exception ex)
            {
                // Only the stack trace is written, and only if debug was already set from the
                // file.
                LogAlways("Error in InitConfiguration:  " + ex.StackTrace);
                return false;
            }

            LogAlways("Port:  " + listenerPort);
            LogAlways("Exe:  " + wolExePath);
            LogAlways("Exe Param:  " + wolExeParams);
            

            // The accept thread binds to every interface on this port. When binding fails it
            // retries every 100 ms instead of failing the start.
            serversocket = new TCPListener(listenerPort);
            // Only the receive event is needed, because the listener reads every accepted socket
            // on its own.
            serversocket.SocketReceivedEvent += new TCPListener.SocketReceived(SocketReceived);
            serversocket.Start();
            LogAlways("Socket started");

            // The base returns true, which lets the main loop run.
            return base.InitConfiguration();
        }
        #endregion service control


        /// <summary>
        /// Runs once for each chunk read from a connection and consumes at most one line from its
        /// buffer. It always sends one reply line and always returns true, so the listener keeps
        /// reading the same socket until the peer closes it or a read fails.
        /// </summary>
        protected bool SocketReceived(TCPListener sender,TCPListener.SocketReadWriteData readwritedata)
        {
            String toReturn = "0";
            string tmp = "";
            try
            {
                // ReadLine returns null when no 0x0A byte has arrived yet. StartsWith then throws,
                // the catch logs it, and the reply is "0"; the partial bytes stay buffered for the
                // next read.
                tmp = readwritedata.ReadLine();
                LogAlways("[Data] " + tmp);

                // check if wake up command
                if (tmp.StartsWith("{WOL}"))
                {
                    //{WOL}{192.168.1.1}{12:34:56:78:90:ab}
                    string[] splits1 = tmp.Split(new char[] { '{' });
                    string[] splits2 = splits1[2].Split(new char[] { '}' });
                    string[] splits3 = splits1[3].Split(new char[] { '}' });

                    string ipAddress = splits2[0];
                    string macAddress = splits3[0];

                    // WakeUp rethrows on failure, so a bad address here also produces the reply
                    // "0".
                    if (string.IsNullOrEmpty(wolExePath))
                    {
                        // use build in wake up command
                        WakeUp(ipAddress, macAddress);
                    }
                    else
                    {
                        // The addresses are checked on this branch because they are pasted into a
                        // command line. Any character other than a hex digit, '.', ':' or '-'
                        // leads to the reply "0".
                        if (!IsPlainAddress(ipAddress) || !IsPlainAddress(macAddress))
                        {
                            throw new Exception("Invalid address");
                        }

                        // External config
                        string exeparams = wolExeParams.Replace("{MAC}", macAddress);
                        exeparams = exeparams.Replace("{IP}", ipAddress);
                        // Execute does not wait for the program, so "OK" means it was started, not
                        // that it finished.
                        Execute(wolExePath, exeparams, false);
                    }

                    // e.g. send "OK"
                    toReturn = "OK";
                }
                else
                {
                    LogAlways("[ERROR] Unknown command");
                }
            }
            catch (Exception ex)
            {
                LogAlways("[ERROR] SocketReceived: " + ex.Message);
            }

            // The reply stays "0" unless a WOL command finished without an exception. SendLine
            // appends CR LF.
            readwritedata.SendLine(toReturn);
            return true;
        }

        /// <summary>
        /// Checks that an address only consists of hex digits and the separators '.', ':' and '-'
        /// </summary>
        /// <param name="s"></param>
        /// <returns></returns>
        private static bool IsPlainAddress(string s)
        {
            // Null or empty input is rejected, so a missing address cannot pass.
            if (string.IsNullOrEmpty(s))
                return false;

            foreach (char c in s)
            {
                if (!Uri.IsHexDigit(c) && c != '.' && c != ':' && c != '-')
                    return false;
            }

            return true;
        }


        /// <summary>
        /// Sends a wake on lan packet to the broadcast address of the subnet of the given ip
        /// </summary>
        /// <param name="ip"></param>
        /// <param name="macAddress"></param>
        private void WakeUp(string ip, string macAddress)
        {

            try
            {
                // This lets both "12:34:..." and "12-34-..." notations split the same way.
                macAddress = macAddress.Replace(":", "-");

                string[] macBytes = macAddress.Split('-');
                string[] ipBytes = ip.Split('.');
                ip = ipBytes[0] + "." + ipBytes[1] + "." + ipBytes[2] + ".255";


                byte[] targetDeviceMac = new byte[6];
                //parse the six bytes of the target mac address
                for (int i = 0; i < 6; i++)
                {
                    // "0x" + "ab" is parsed in base 16 to 171, since Convert.ToByte accepts the
                    // prefix. Fewer than six MAC parts, or a non-hex part, throws.
                    targetDeviceMac[i] = Convert.ToByte("0x" + macBytes[i], 16);
                }

                //Now, create UDP connection to broadcast our message
                using UdpClient client = new UdpClient();

                //This is for WOL Port 9 standard
                client.Connect(IPAddress.Parse(ip), 9);

                //WOL packet contains a 6-byte header filled with 0xFF and 
                //16 times a 6-byte MAC address of the target device
                byte[] packet = new byte[17 * 6];

                // The packet is 17 × 6 = 102 bytes, and bytes 0 to 5 form the 0xFF header.
                for (int i = 0; i < 6; i++)
                {
                    packet[i] = 0xFF;
                }


                //This fills the array with 16 times the MAC address
                for (int i = 1; i <= 16; i++)
                {
                    for (int j = 0; j < 6; j++)
                    {
                        // Copy i lands at offsets i*6 to i*6+5. For example, copy 1 fills bytes 6
                        // to 11 and copy 16 fills bytes 96 to 101, the last byte of the packet.
                        packet[i * 6 + j] = targetDeviceMac[j];
                    }
                }

                //Now send this out 
                //On a local network, the switch(es) will recognise the MAC address
                //in the 16 time repetition pattern and broadcast out the normal way.
                client.Send(packet, packet.Length);

                LogAlways("Package sent: Mac: " + macAddress + "   Broadcast IP: " + ip + "   Port: 9");
            }
            catch (Exception ex)
            {
                // The exception is rethrown so that SocketReceived answers "0".
                LogAlways("[ERROR] WakeUp: " + ex.Message + "  " + ip + "  " + macAddress);
                throw;
            }
        }


        public void Execute(string executable, string arguments, bool useShell)
        {
            Process process = new Process();
            try
            {
                process.StartInfo.Arguments = arguments;
                process.StartInfo.FileName = executable;
                process.StartInfo.CreateNoWindow = true;

                // Redirecting output requires UseShellExecute to be false, so redirection is
                // turned on only in that case.
                if (useShell == false)
                {
                    process.StartInfo.RedirectStandardError = true;
                    process.StartInfo.RedirectStandardOutput = true;
                }

                process.StartInfo.UseShellExecute = useShell;
                process.Start();

                if (useShell == false)
                {
                    // the redirected output is read, so the program cannot block on a full pipe
                    process.BeginOutputReadLine();
                    process.BeginErrorReadLine();
                }
                // The Process is disposed when the program exits, not here, because the
                // asynchronous readers still use it. The method returns without waiting.
                process.Exited += (sender, e) => process.Dispose();
                process.EnableRaisingEvents = true;

            }
            catch (Exception ex)
            {
                // If the start fails, the Process is disposed here and the exception goes back to
                // the caller.
                LogAlways("[ERROR] Execute: " + ex.Message + "  " + executable + "  " + arguments);
                process.Dispose();
                throw;
            }
        }
     
        /// <summary>
        /// Decrypt
        /// </summary>
        /// <param name="text"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string Decrypt(string text, byte[] key)
        {
            try
            {
                // Decodes the Base64 text, runs it through a DES CBC decryptor into a memory
                // stream and reads the result as UTF-8. Any failure, such as bad Base64 or wrong
                // padding, returns an empty string.
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                byte[] arrEncText;

                des.Key = key;
                des.IV = key;
                des.Padding = PaddingMode.ISO10126;
                des.Mode = System.Security.Cryptography.CipherMode.CBC;

                arrEncText = System.Convert.FromBase64String(text);

                System.IO.MemoryStream ms = new System.IO.MemoryStream();
                CryptoStream cs = new CryptoStream(ms, des.CreateDecryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

                cs.Write(arrEncText, 0, arrEncText.Length);
                cs.FlushFinalBlock();

                System.Text.Encoding enc = System.Text.Encoding.UTF8;
                return enc.GetString(ms.ToArray());
            }
            catch (System.Exception )
            {

                return "";
            }
        }
        
        /// <summary>
        /// Nimmt einen String und verschlüsselt ihn in ein sicheres Format
        /// </summary>
        /// <param name="strText"></param>
        /// <param name="key"></param>
        /// <returns></returns>
        private string Encrypt(string strText, byte[] key)
        {
            try
            {
                // The reverse of Decrypt: the UTF-8 bytes are encrypted and returned as Base64.
                // ISO10126 padding fills with random bytes, so the same text can give different
                // output.
                DESCryptoServiceProvider des = new DESCryptoServiceProvider();
                des.Key = key;
                des.IV = key;
                des.Padding = PaddingMode.ISO10126;
                des.Mode = System.Security.Cryptography.CipherMode.CBC;

                byte[] arrText = System.Text.Encoding.UTF8.GetBytes(strText);

				System.IO.MemoryStream ms = new System.IO.MemoryStream();
				CryptoStream cs = new CryptoStream(ms, des.CreateEncryptor(), System.Security.Cryptography.CryptoStreamMode.Write);

                cs.Write(arrText, 0, arrText.Length);
                cs.FlushFinalBlock();

                return System.Convert.ToBase64String(ms.ToArray());
            }
            catch
            {
                return "";
            }
        }

        #region logging
        /// <summary>
        /// Writes a Message to the log file
        /// </summary>
        /// <param name="message"></param>
        protected void LogApplication(Object message)
        {
            try
            {
                // LogApplication and LogAlways append to the same Log.txt, while LogTest uses
                // LogData.txt. Each call opens and closes the file, and write errors are ignored.
                if (debug)
                {
                    System.IO.StreamWriter log = new System.IO.StreamWriter(pinService.StartupPath + "\\Log.txt", true);
                    log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + message.ToString());
                    log.Close();
                }
            }
            catch
            {
            }
        }
        /// <summary>
        /// Writes a Message to the log file
        /// </summary>
        /// <param name="message"></param>
        protected void LogTest(Object message)
        {
            if (debug)
            {
                try
                {
                    System.IO.StreamWriter log = new System.IO.StreamWriter(pinService.StartupPath + "\\LogData.txt", true);
                    log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + message.ToString());
                    log.Close();
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Writes a Message to the log file
        /// </summary>
        /// <param name="message"></param>
        protected void LogAlways(Object message)
        {
            
            
            if (debug)
            {
                try
                {
                    System.IO.StreamWriter log = new System.IO.StreamWriter(pinService.StartupPath + "\\Log.txt", true);
                    log.WriteLine(DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss") + " " + message.ToString());
                    log.Close();
                }
                catch
                {
                }

            }

        }
        #endregion

        private string CheckBackSlash(string s)
        {
            // For example, "C:\svc" becomes "C:\svc\", and a path that already ends in a backslash
            // is returned unchanged.
            if (s.EndsWith("\\") == false)
                s += "\\";

            return s;
        }
                
    }

}
