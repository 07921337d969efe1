using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;


namespace SelfDNS
{
	public class SelfDNS
	{       
        private static string Dacom = "164.124.101.2";
        private static string Thrunet = "210.117.65.1";
        private static string Hananet = "210.94.0.7";

        /// <summary>
        /// Collects DNS server addresses in three stages, each tried only if the earlier ones
        /// produced nothing: registry values, then ipconfig output, then the three fixed fallback
        /// addresses. The result is never empty, because the fallback stage adds all three fixed
        /// entries.
        /// </summary>
        public static ArrayList GetNameServers()
        {
            ArrayList arr = new ArrayList();

			try
			{
				RegistryKey baseKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey( "SYSTEM" );

				RegistryKey currentControlSetRegKey = baseKey.OpenSubKey( "CurrentControlSet" );
				RegistryKey serviceRegKey = currentControlSetRegKey.OpenSubKey( "Services" );

				RegistryKey nsRegKey = null;
                PlatformID platformID = System.Environment.OSVersion.Platform;
				// NT-family systems keep per-adapter settings under Tcpip\Parameters\Interfaces;
				// every other platform value is searched under VxD\MSTCP. If any key along the
				// path is missing, the exception is swallowed and the entries already gathered are
				// kept.
				switch ( platformID )
				{
					case PlatformID.Win32NT:
						nsRegKey = serviceRegKey.OpenSubKey("Tcpip").OpenSubKey("Parameters").OpenSubKey("Interfaces");
                        FindKeyValue(nsRegKey, "NameServer", arr);
                        
						break;
					default:
						nsRegKey = serviceRegKey.OpenSubKey("VxD").OpenSubKey("MSTCP");
                        FindKeyValue(nsRegKey, "NameServer", arr);
						break;
				}
            }
            catch (Exception ex) { }

            // 레지스트리에서 찾지 못했을 경우 ipconfig /all로 찾아본다.
            if (arr.Count <= 0)
            {
                // Only one address can come from this step, because the helper returns a single
                // string.
                string server = GetNameServer();
                if (server != null && server.Trim().Length > 0)
                {
                    AddServer(server, arr);
                }
            }

            // 그래도 찾지 못했다면 더카콤/하나로/쓰리넷의 DNS 서버 IP들을 넣어서 돌려보낸다.
            if (arr.Count <= 0)
            {
                AddServer(Dacom, arr);
                AddServer(Thrunet, arr);
                AddServer(Hananet, arr);                
            }

            return arr;
        }

        public static void AddServer(String server, ArrayList arr)
        {
            String[] s = server.Split('.');
            if (s != null && s.Length > 0)
            {
                bool valid = true;
                for (int i = 0; i < s.Length; i++)
                {
                    try {
                        int octet = Int32.Parse(s[i]);

                        // 앞자리가 0일 경우 false
                        if (i == 0 && octet == 0)
                        {
                            valid = false;
                            break;
                        }
                    }
                    catch (Exception ex){
                        valid = false;
                    }
                }

                // Duplicates are skipped, so an address found under several adapters appears only
                // once, in first-seen order.
                if (valid && !arr.Contains(server))
                {
                    arr.Add(server);
                }
            }
        }

        /// <summary>
        /// Walks the key and all of its subkeys depth-first. A value is used when its name contains
        /// the search text anywhere, so "NameServer" also matches a name such as "DhcpNameServer".
        /// </summary>
        public static void FindKeyValue(RegistryKey start, String name, ArrayList arr)
        {
            String[] values = start.GetValueNames();
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i].IndexOf(name) != -1)
                {
                    String v = (String)start.GetValue(values[i]);
                    if (v != null)
                    {
                        v = v.Trim();
                        // A value may hold several addresses separated by spaces or commas. Empty
                        // pieces from repeated separators are dropped by the length check below.
                        char[] sep = { ' ', ',' };
                        String[] ips = v.Split(sep);
                        if (ips != null && ips.Length > 0)
                        {
                            for (int j = 0; j < ips.Length; j++)
                            {
                                String tmp = ips[j].Trim();
                                tmp = tmp.Replace("\"", "");
                                tmp = tmp.Replace("'", "");
                                tmp = tmp.Replace("\\", "");

                                if (tmp.Length > 0 && !arr.Contains(tmp))
                                {
                                    AddServer(tmp, arr);
                                }
                            }
                        }                        
                    }
                }
            }

            String[] sub = start.GetSubKeyNames();
            if (sub != null)
            {
                for (int j = 0; j < sub.Length; j++)
                {
                    RegistryKey subKey = start.OpenSubKey(sub[j]);
                    FindKeyValue(subKey, name, arr);
                    // Each subkey is closed after its whole subtree has been searched. The
                    // starting key is left open for the caller.
                    subKey.Close();
                }
            }
        }

        /// <summary>
        /// Runs ipconfig /all and returns null if no output line matches or if starting the process
        /// fails.
        /// </summary>
        private static String GetNameServer()
        {
            Process proc = new Process();
            String dnsServer = null;
            try
            {
                ProcessStartInfo info = new ProcessStartInfo("ipconfig", "/all");
                info.RedirectStandardInput = true;
                info.RedirectStandardOutput = true;
                info.CreateNoWindow = true;
                info.UseShellExecute = false;

                proc.StartInfo = info;
                proc.Start();

                StreamReader brRead = proc.StandardOutput;
                StreamWriter brWrite = proc.StandardInput;

                String s = null;
                while ((s = brRead.ReadLine()) != null)
                {
                    if (s.ToLower().IndexOf("dns") != -1)
                    {
                        dnsServer = s.Substring(s.IndexOf(":") + 1).Trim();
                    }
                }


                // Standard output has already been read to its end here, so the write to standard
                // input happens only after the output stream is closed.
                brWrite.WriteLine("exit");
                brWrite.Flush();

                proc.WaitForExit();
            }
            catch (Exception ex)
            {

            }
            proc.Close();

            return dnsServer;
        }		        
	}
}
