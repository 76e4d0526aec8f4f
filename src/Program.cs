/*
 * Loads a table of hardware-address prefixes and vendor names, then works out a /24 range from the
 * host's first IPv4 address and pings addresses 1 to 254 of it in parallel. For each reply it asks
 * the operating system's ARP table for the hardware address, looks up the vendor by its first
 * three bytes, resolves the host name, and prints one line. The prefix table must be loaded before
 * the scan starts because every parallel iteration reads it. Results are also gathered into
 * concurrent collections shared by all iterations.
 */
using System;
using System.Collections.Concurrent;              // New in .NET 4.0
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;                     // New in .NET 4.0


namespace PingScan
{
    /// <summary>
    /// One entry per host that answered the ping; added from the parallel loop.
    /// </summary>
    struct IPScans
    {
        public IPAddress ipAddress;
        public PhysicalAddress macAddress;
        public string hostname;
    }


    /// <summary>
    /// One entry per distinct three-byte prefix, holding the first full hardware address seen with
    /// it.
    /// </summary>
    struct MacVendors
    {
        public string MACOUI;
        public string FirstMACFound;
        public string Vendors;
    }

    class Program
    {

        /// <summary>
        /// The key is the prefix bytes read as a hexadecimal number. It is filled once before the
        /// scan and only read by the parallel iterations.
        /// </summary>
        private static SortedDictionary<long, string> MacPrefixDB = new SortedDictionary<long, string>();

        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int DestIP, int SrcIP, byte[] pMacAddr, ref int PhyAddrLen);


        static void Main(string[] args)
        {
            LoadMacAddressDbResource();

            // Both collections are written from many loop iterations at once, hence the concurrent
            // types.
            ConcurrentDictionary<string, MacVendors> MacOUI = new ConcurrentDictionary<string, MacVendors>();       // Hash Table
            ConcurrentBag<IPScans> ScanResults = new ConcurrentBag<IPScans>();                                      // CriticalCollections

            PingOptions pingOptions = new PingOptions() { DontFragment = true };                        // Creating the Transmission Options

            // Create a buffer of 32 bytes of data to be transmitted.
            string sendData = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            byte[] buffer = Encoding.ASCII.GetBytes(sendData);

            string hostname = Dns.GetHostName();
            IPHostEntry myself = Dns.GetHostEntry(hostname);

            // First() throws if the host has no IPv4 address.
            IPAddress ip = myself.AddressList.Where(x => x.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork).First();      //  First IPv4 address of this host

            string ipAddress = $"{ip}";
            string ipPrefix = ipAddress.Substring(0, ipAddress.LastIndexOf('.') + 1);       // Il suffisso validoo for ipPrefix è necessario LastIndexOf perchè certe Reti possono essere del Tipo 10.0.0.0

            // The range is treated as /24 whatever the real subnet mask is.
            Console.WriteLine($"Scansione Indirizzi IP rete {ipPrefix}0/24\r\n");

            // APPLICAZIONE MULTI-THREAD  ////////////////////
            Parallel.For(1, 255, i =>
            {
                // Each iteration makes its own Ping so that parallel sends never share one
                // instance.
                using Ping pingSender = new Ping();         // creo un Ping per l'indirizzo
                PingReply reply;
                var ipAddr = IPAddress.Parse($"{ipPrefix}{i}");
                // The call blocks for up to 200 ms, which bounds how long an unanswered address
                // holds a worker thread.
                reply = pingSender.Send(ipAddr, 200, buffer, pingOptions);         // Ping Send( IP Target, Timeout, buffer, PingOption)

                if (reply.Status == IPStatus.Success)
                { // Se Ping ha avuto successo

                    // RICAVARE HOSTNAME E MACADDRESS/CASCODE/VENDORS  DA IPADDR
                    PhysicalAddress macAddr = GetMacAddress(ipAddr);  // Ping =>  Puo anche essere che l'indirizzo IP appartenga ad un altra rete ma il 
                                                                      // router lo rimanda all'interno della stessa rete quindi non dara MAC Address

                    string strMac = BitConverter.ToString(macAddr.GetAddressBytes()); //00-F1-C6
                    string noDashMac = strMac.Replace("-", "");                    // rimuove i dash  
                    // Takes the first three bytes as text, e.g. "00-F1-C6", strips the dashes and
                    // parses hex to 61894, the same form the loader uses for its keys. When no
                    // entry matches, or there is no MAC (-1), vendor stays null and prints as empty
                    // brackets.
                    long uint64Prefix = strMac.Length > 0 ? Convert.ToInt64(strMac.Substring(0, 8).Replace("-", ""), 16) : -1;
                    String vendor;
                    MacPrefixDB.TryGetValue(uint64Prefix, out vendor);

                    String strOui = strMac.Substring(0, Math.Min(strMac.Length, 8));

                    // If two threads add the same prefix at once, TryAdd keeps the first one and
                    // the second call returns false.
                    if (!MacOUI.ContainsKey(strOui))        // Se non esiste il MAC OUI Crea una nuova chiave se non esiste
                        MacOUI.TryAdd(strOui, new MacVendors { FirstMACFound = strMac, MACOUI = strOui, Vendors = "" });


                    string hostName;
                    try
                    {
                        // Reverse lookup. Any failure falls back to a fixed text so that one host
                        // cannot stop the loop.
                        hostName = Dns.GetHostEntry(ipAddr).HostName;
                    }
                    catch
                    { hostName = "Unknow HostName"; }

                    ScanResults.Add(new IPScans { ipAddress = ipAddr, macAddress = macAddr, hostname = hostName });
                    // mac = [  00-F0-22  ]
                    Console.WriteLine($"{reply.Address.ToString(), -13}  {strMac}  [{vendor}]  {hostName}");
                }
            });


            Console.WriteLine();

            // Groups the collected hosts by the same dashed three-byte prefix used as the MacOUI
            // key.
            IEnumerable<IGrouping<string, IPScans>> GroupMac = ScanResults.GroupBy(x => BitConverter.ToString(x.macAddress.GetAddressBytes()).Substring(0, 8)); // MAC = 00-F1-C6  0-10  


            Console.WriteLine("\r\nScansione Completata");

            // Waits for Enter so the console window stays open.
            Console.ReadLine();
        }


        /// <summary>
        /// Asks the operating system to resolve the address by ARP into a six-byte buffer. If the
        /// call fails, PhysicalAddress.None (no bytes) is returned.
        /// </summary>
        public static PhysicalAddress GetMacAddress(IPAddress ipAddress)    // Di quella scheda che ha effettuato il PING
        {
            int addrLen = 6;    // macaddress è di 6 bytes
            byte[] macAddr = new byte[addrLen];
            // Packs the four address bytes into an int in their existing order, which is the byte
            // layout the native call expects.
            if (SendARP(BitConverter.ToInt32(ipAddress.GetAddressBytes(), 0), 0, macAddr, ref addrLen) != 0)       // Invoca " DLL" SendARP(...)
                return PhysicalAddress.None;
            return new PhysicalAddress(macAddr);
        }

        /// <summary>
        /// Parses the same format as LoadMacAddressDbResource, but from a file on disk instead of
        /// the embedded resource.
        /// </summary>
        public static void LoadMacAddressDbFile()
        {
            StreamReader sr = File.OpenText(@"T:\VS2017\(Test) Network\TestVariNet\PingScan\nmap-mac-prefixs.txt");     // nmap-mac-prefix   @ ignore sw \

            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().Trim(new char[] { ' ' });
                // Skips blank lines and lines starting with '#'.
                if (line.Length > 0 && !line[0].Equals('#'))
                {
                    // The first space separates the hex prefix from the vendor label. A line with
                    // no space gives -1 here, and the Substring call then throws.
                    int idx = line.IndexOf(' ');
                    string prefixStr = line.Substring(0, idx);
                    string label = line.Substring(idx + 1, line.Length - idx - 1);

                    long prefix = Convert.ToInt64(prefixStr, 16);                                  // ConvertoInt64 From Base16 to Base10

                    // A repeated prefix keeps its last label.
                    MacPrefixDB[prefix] = label;
                }
            }

            sr.Close();
        }


        /// <summary>
        /// Main calls this before scanning. It reads the prefix list embedded in the assembly, one
        /// "hexprefix label" pair per line.
        /// </summary>
        public static void LoadMacAddressDbResource()
        {
            //  Load nmap-mac-prefix.txt as Resource
            Stream fileNmapPrefix = Assembly.GetExecutingAssembly().GetManifestResourceStream("PingScan.nmap-mac-prefixs.txt");
            StreamReader sr = new StreamReader(fileNmapPrefix);

            while (!sr.EndOfStream)
            {
                string line = sr.ReadLine().Trim(new char[] { ' ' });
                if (line.Length > 0 && !line[0].Equals('#'))
                {
                    // Vendor labels may contain spaces, so only the first space is used to split
                    // the line.
                    int idx = line.IndexOf(' ');
                    string prefixStr = line.Substring(0, idx);
                    string label = line.Substring(idx + 1, line.Length - idx - 1);

                    long prefix = Convert.ToInt64(prefixStr, 16);                                  // ConvertoInt64 From Base16(i.e 080500) to Base10(525568)

                    MacPrefixDB[prefix] = label;                                                     // Key uint64 (525568), Vendors (CIMSYS INC); a repeated prefix keeps its last label
                }
            }

            sr.Close();
        }
    }
}
