/*
 * Drives a networked scanning device over a fresh TCP connection per operation, sending 4-byte
 * numeric commands and reading short text acknowledgements or bulk image data back. Every public
 * operation follows the same order: OpenSocket, SendCmd, a pause, one or more Receive calls, then
 * CloseSocket, so no connection outlives a call. Results go either to the caller as a code or
 * string, or to the shared MainWindow through its Notify_* methods. Scan and Calibrate can be
 * interrupted from another thread by CancelScan or StopScan, which set a flag and close the socket
 * so the blocked Receive fails and the catch block reports which one was pressed. ChkSSID and its
 * IP helpers decide separately from the socket whether the PC is joined to the device's network.
 */
using System;
using System.Windows;
using System.Text;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using NativeWifi;

namespace mileMex
{
    class Spicall
    {
        /// <summary>
        /// Captured once from MainWindow.Current in the constructor; every Notify_* call goes to
        /// this same window.
        /// </summary>
        MainWindow mainWnd;
        /// <summary>
        /// Shared by all operations and replaced by each OpenSocket, so two operations running at
        /// once would overwrite each other's connection.
        /// </summary>
        Socket clientSocket;

        /// <summary>
        /// Null when the native WLAN client could not be created; ChkSSID retries creating it and
        /// falls back to IP detection.
        /// </summary>
        WlanClient wlan;

        /// <summary>
        /// ChkSSID compares the six characters after "DIRECT-" against this and stores new ones, so
        /// the first DIRECT- network seen yields 2 and repeat checks on the same network yield 1.
        /// </summary>
        private string MacAddress = "aaaaaa";   //init to compare.

        /// <summary>
        /// Guard for DevCheck so overlapping calls return 10 instead of opening a second connection
        /// on the shared socket.
        /// </summary>
        private bool isDevCheckBusy;

        /// <summary>
        /// Cleared at the start of Scan and Calibrate and set by CancelScan, so a later exception
        /// is reported as 17 instead of as an error.
        /// </summary>
        private bool isCancelScanPressed;

        /// <summary>
        /// Same role as the cancel flag but set by StopScan, and makes the catch blocks report 19.
        /// </summary>
        private bool isStopScanPressed;



        public Spicall()
        {
            this.mainWnd = MainWindow.Current;
            this.isDevCheckBusy = false;

            try
            {
                // WlanClient construction throws when the native WLAN service is unavailable; the
                // object still works with wlan left null.
                this.wlan = new WlanClient();
            }
            catch
            {
                this.wlan = null;
            }
        }

        void OpenSocket()
        {
            clientSocket = new Socket(AddressFamily.InterNetwork,
                                      SocketType.Stream,
                                      ProtocolType.Tcp);

            // The address comes from the MILEMEX_DEVICE_IP environment variable when set,
            // otherwise from the built-in default; Connect blocks and throws on failure, which
            // every caller catches.
            clientSocket.Connect(Environment.GetEnvironmentVariable("MILEMEX_DEVICE_IP") ?? "192.168.19.33", 23);
            // Set after Connect, so they apply to all later Send and Receive calls: a Receive with
            // no data for 60 s throws instead of hanging.
            clientSocket.SendTimeout = 60*1000;        // 60s sent      timeout
            clientSocket.ReceiveTimeout = 60*1000;     // 60s receive timeout
        }

        public void CloseSocket()
        {
            // Safe to call repeatedly and from another thread; CancelScan and StopScan depend on
            // this to abort a blocked Receive.
            if (clientSocket != null)
            {
                if (clientSocket.Connected)
                {
                    // Shutdown is only valid on a connected socket, so it is skipped when the
                    // connection already dropped, while Close always runs.
                    clientSocket.Shutdown(SocketShutdown.Both);
                }
                clientSocket.Close();
            }
        }

        private int SendCmd(uint cmd)
        {
            int bytesSent = 0;
            if (clientSocket.Connected)
            {
                // BitConverter.GetBytes on a uint always yields 4 bytes, in the machine's byte
                // order, and that is the whole command frame.
                byte[] msg = BitConverter.GetBytes(cmd);
                
                // Sending cmd
                bytesSent = clientSocket.Send(msg, 0, msg.Length, SocketFlags.None);

                // Short pause after each command gives the device time to react before the caller
                // starts reading.
                Thread.Sleep(100);
            }
            // Returns 0 without sending when the socket is not connected; no caller checks this
            // value.
            return bytesSent;
        }

        /// <summary>
        /// Sends one of two fixed commands depending on whether dpi is 600 and reads one ack;
        /// returns false only when the connection closes with no data or an exception occurs.
        /// </summary>
        public bool SetScanDPI(int dpi)
        {
            Console.WriteLine("< Enter SetScanDPI");

            byte[] ackBuf = new byte[16];
            int rxBytes   = 0;

            try
            {
                OpenSocket();
                if (dpi == 600)
                {
                    SendCmd(1348497536u);
                }
                else
                {
                    SendCmd(270544960u);
                }

                // A single Receive of at most 16 bytes; a zero count means the peer closed the
                // connection.
                rxBytes = clientSocket.Receive(ackBuf, 0, ackBuf.Length, SocketFlags.None);
                if (rxBytes == 0)//Cancelled
                {
                    CloseSocket();
                    
                    return false;
                }

                if (rxBytes > 0)
                {
                    string strAck = Encoding.UTF8.GetString(ackBuf, 0, rxBytes);
                    // Prefix compare, so an ack such as "dpistd" followed by padding still
                    // matches.
                    if (String.Compare(strAck, 0, "dpistd", 0, "dpistd".Length) == 0)
                    {
                        CloseSocket();
                        return true;
                    }
                    else if (String.Compare(strAck, 0, "dpifine", 0, "dpifine".Length) == 0)
                    {
                        CloseSocket();
                        return true;
                    }
                    else
                    {
                        CloseSocket();
                        return true;
                    }
                }
                //Time out.
                CloseSocket();
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                CloseSocket();
                // Also clears the DevCheck guard flag here, though this method never sets it.
                isDevCheckBusy = false;
                return false;
                
            }
        }

        /// <summary>
        /// Reads one ack of up to 16 bytes and turns its text prefix into the numeric status code
        /// the window's Notify_* methods consume: 0 when not connected, 10 when the peer closed
        /// with no data, 1 for unrecognised text.
        /// </summary>
        private int DevAckMsg(ref byte[] ackBuf)
        {
            int rxBytes = 0;
            if (clientSocket.Connected)
            {

                // The ref buffer is reused across calls, but only the first rxBytes bytes are
                // decoded, so leftover bytes from an earlier ack do not leak into the match.
                rxBytes = clientSocket.Receive(ackBuf, 0, ackBuf.Length, SocketFlags.None);
                Thread.Sleep(100);
                if (rxBytes > 0)
                {
                    string strAck = Encoding.UTF8.GetString(ackBuf, 0, rxBytes);
                    Console.WriteLine("DevStatus: {0}", strAck);
                    // Checked in order with prefix matching; "calibrate" and "cleanend" both map
                    // to 2, so callers cannot tell those two apart.
                    if (String.Compare(strAck, 0, "scango", 0, "scango".Length) == 0)
                    {
                        return 11;
                    }
                    else if (String.Compare(strAck, 0, "nopaper", 0, "nopaper".Length) == 0)
                    {
                        return 4;
                    }
                    else if (String.Compare(strAck, 0, "devbusy", 0, "devbusy".Length) == 0)
                    {
                        return 5;
                    }
                    else if (String.Compare(strAck, 0, "battlow", 0, "battlow".Length) == 0)
                    {
                        return 6;
                    }
                    else if (String.Compare(strAck, 0, "calgo", 0, "calgo".Length) == 0)
                    {
                        return 14;
                    }
                    else if (String.Compare(strAck, 0, "calibrate", 0, "calibrate".Length) == 0)
                    {
                        return 2;
                    }
                    else if (String.Compare(strAck, 0, "cleango", 0, "cleango".Length) == 0)
                    {
                        return 12;
                    }
                    else if (String.Compare(strAck, 0, "cleanend", 0, "cleanend".Length) == 0)
                    {
                        return 2;
                    }
                    else if (String.Compare(strAck, 0, "scanready", 0, "scanready".Length) == 0)
                    {
                        return 3;
                    }
                    else if (String.Compare(strAck, 0, "poweroff", 0, "poweroff".Length) == 0)
                    {
                        return 20;
                    }
                    else
                    {
                        // Any other non-empty reply, including one split across two reads, returns
                        // 1.
                        return 1;
                    }
                }
                else
                {
                    return 10;
                }
            }
            else
            {
                return 0;
            }
        }
        /// <summary>
        /// Polled status check that returns a code instead of notifying: 10 when a check is already
        /// running or the device closed with no data, 2 for the healthy replies battlow, nopaper,
        /// scanready or a read that returned nothing, 1 for any other reply or any exception.
        /// </summary>
        public int DevCheck()
        {
           if (isDevCheckBusy) //C#應用程式定時呼叫DevCheck會檢查該參數，若busy會返回異常，讓程式busy等processing完成。
           {
               return 10;
           }

           // Every exit path below resets this flag before returning, so an early return cannot
           // leave DevCheck stuck at 10.
           isDevCheckBusy = true;


           byte[] ackBuf = new byte[16];
           int rxBytes = 0;

           try
           {
               OpenSocket();
               SendCmd(1342201856u);

               // Waits on a private event instead of Thread.Sleep, blocking the calling thread for
               // the full 500 ms.
               Sleep(500);


               rxBytes = clientSocket.Receive(ackBuf, 0, ackBuf.Length, SocketFlags.None);
               if (rxBytes == 0)//Cancelled
               {
                   isDevCheckBusy = false;
                   CloseSocket();
                   return 10;
               }

               if (rxBytes > 0)
               {
                   string strAck = Encoding.UTF8.GetString(ackBuf, 0, rxBytes);

                   // Several device states all return 2, so a caller only learns reachable-or-not,
                   // not which state was reported.
                   if (String.Compare(strAck, 0, "battlow", 0, "battlow".Length) == 0)
                   {
                       isDevCheckBusy = false;
                       CloseSocket();
                       return 2;
                   }
                   else if (String.Compare(strAck, 0, "nopaper", 0, "nopaper".Length) == 0)
                   {
                       isDevCheckBusy = false;
                       CloseSocket();
                       return 2; /* FW will ack nopaper status for caution only*/
                   }
                   else if (String.Compare(strAck, 0, "scanready", 0, "scanready".Length) == 0)
                   {
                       isDevCheckBusy = false;
                       CloseSocket();
                       return 2;
                   }
                   else
                   {
                       isDevCheckBusy = false;
                       CloseSocket();
                       return 1;
                   }
               }
               isDevCheckBusy = false;
               CloseSocket();
               return 2;
           }
           catch (Exception)
           {
               CloseSocket();
               isDevCheckBusy = false;
               return 1;
           }
        }

        /// <summary>
        /// Asynchronous-style status query: the same command as DevCheck, but the decoded code from
        /// DevAckMsg is pushed to the window, and any failure shows a message box and notifies 0.
        /// </summary>
        public void Status()
        {
            byte[] ackBuf = new byte[16];
            try
            {
                OpenSocket();
                SendCmd(1342201856u);

                Sleep(500);

                mainWnd.Notify_Status(DevAckMsg(ref ackBuf));

                CloseSocket();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                MessageBox.Show(ex.Message);
                mainWnd.Notify_Status(0);
                CloseSocket();
            }

        }

        /// <summary>
        /// Returns the version text only when the reply starts with "NB", otherwise null; a receive
        /// timeout surfaces as an exception and also yields null.
        /// </summary>
        public string DevVersion()
        {
            Console.WriteLine("< Enter Check DevVersion");

            byte[] ackBuf = new byte[16];
            int rxBytes = 0;

            try
            {
                OpenSocket();
                // Same version command that Version sends; the two differ only in returning the
                // string versus notifying the window.
                SendCmd(538980400u);

                Sleep(500);

               
                rxBytes = clientSocket.Receive(ackBuf, 0, ackBuf.Length, SocketFlags.None);
                if (rxBytes == 0)//Cancelled
                {
                    isDevCheckBusy = false;
                    CloseSocket();
                    return null;
                }

                if (rxBytes > 0)
                {
                    string strAck = Encoding.UTF8.GetString(ackBuf, 0, rxBytes);
                    // The whole received text is returned, so any trailing padding in the 16-byte
                    // reply stays in the string.
                    if (String.Compare(strAck, 0, "NB", 0, "NB".Length) == 0)
                    {
                        isDevCheckBusy = false;
                        CloseSocket();
                        return strAck;
                    }
                    else
                    {
                        isDevCheckBusy = false;
                        CloseSocket();
                        return null;
                    }

                }
                CloseSocket();
                isDevCheckBusy = false;
                return null;

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
                CloseSocket();
                isDevCheckBusy = false;
                return null;
                
            }            
        }



        /// <summary>
        /// Notifies the window with 10 on a closed connection, 2 plus the text for an "NB" reply,
        /// and 0 with an empty string for anything else or an exception.
        /// </summary>
        public void Version()
        {
            byte[] ackBuf = new byte[16];
            int rxBytes = 0;

            try
            {
                OpenSocket();
                SendCmd(538980400u);

                Sleep(500);

                rxBytes = clientSocket.Receive(ackBuf, 0, ackBuf.Length, SocketFlags.None);
                if (rxBytes == 0)//Cancelled
                {
                    // No notification happens when rxBytes is negative, which Receive does not
                    // return, so every path above notifies exactly once.
                    mainWnd.Notify_Version(10, string.Empty);
                }
                else if (rxBytes > 0)
                {
                    string strAck = Encoding.UTF8.GetString(ackBuf, 0, rxBytes);
                    Console.WriteLine("DevVer: {0}", strAck);
                    if (String.Compare(strAck, 0, "NB", 0, "NB".Length) == 0)
                    {
                        mainWnd.Notify_Version(2, strAck);
                    }
                    else
                    {
                        mainWnd.Notify_Version(0, string.Empty);
                    }
                }



                CloseSocket();

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                MessageBox.Show(ex.Message);
                mainWnd.Notify_Version(0, string.Empty);
                CloseSocket();
            }
        }
        /// <summary>
        /// Cleaning is a two-step ack: the first reply 12 means cleaning started, and then a second
        /// blocking read waits for the final state, which is the only one reported.
        /// </summary>
        public void Clean()
        {
            byte[] ackBuf = new byte[16];
            int sta = 0;
            try
            {
                OpenSocket();
                SendCmd(1886421120u);

                Sleep(500);

                sta = DevAckMsg(ref ackBuf);
                
                // Any first reply other than 12 is reported as-is and no second read is made.
                if (sta == 12)
                {
                    mainWnd.Notify_Clean(DevAckMsg(ref ackBuf), string.Empty);
                }
                else
                {
                    mainWnd.Notify_Clean(sta, string.Empty);
                }

                CloseSocket();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                MessageBox.Show(ex.Message);
                mainWnd.Notify_Clean(0, string.Empty);
                CloseSocket();
            }
        }

        /// <summary>
        /// Like Clean but both acks are reported: 14 first, then whatever the second read returns;
        /// other first replies are reported alone.
        /// </summary>
        public void Calibrate()
        {
            byte[] ackBuf = new byte[16];
            int sta = 0;

            // Reset before starting so flags left from an earlier cancel do not misclassify a real
            // error in this run.
            isCancelScanPressed = false;
            isStopScanPressed   = false;


            try
            {
                OpenSocket();
                SendCmd(2684399616u);

                Sleep(500);

                sta = DevAckMsg(ref ackBuf);
                if (sta == 14)        // Calibrating
                {
                    mainWnd.Notify_Calibrate(sta, string.Empty);
                    mainWnd.Notify_Calibrate(DevAckMsg(ref ackBuf), string.Empty);
                }
                else
                {
                    mainWnd.Notify_Calibrate(sta, string.Empty);
                }

                CloseSocket();
            }
            catch (Exception ex)
            {
                
                // Closing the socket from CancelScan or StopScan makes the blocked Receive throw,
                // so the flag decides whether this is a user abort (17 or 19) or a genuine error
                // shown in a message box.
                if (this.isCancelScanPressed)
                {
                    mainWnd.Notify_Calibrate(17, string.Empty);
                    CloseSocket();
                }
                else if (this.isStopScanPressed)
                {
                    mainWnd.Notify_Calibrate(19, string.Empty);
                    CloseSocket();
                }
                else
                {
                    Console.WriteLine(ex.ToString());
                    MessageBox.Show(ex.Message);
                    mainWnd.Notify_Calibrate(0, string.Empty);
                    CloseSocket();
                }
            }
        }

        /// <summary>
        /// Returns 1 when the PC is on the same device network as last time or has an address in
        /// the device's subnet, 2 when it has just joined a different DIRECT- network, and 0
        /// otherwise.
        /// </summary>
        public int ChkSSID()
        {
            string strSSID      = string.Empty;
            string tmpMacAddr01;

            if (this.wlan == null)
            {
                try 
                {
                    // If this retry succeeds, the else branch is skipped and the call returns 0;
                    // the WLAN scan only happens on the next call.
                    this.wlan = new WlanClient();
                }
                catch
                {
                    this.wlan = null;
                    // Falls back to IP detection only when the native client is still unavailable.
                    if (DetectIPAddress())
                    {
                        return 1;
                    }
                }

            }
            else
            {

                foreach (WlanClient.WlanInterface wlanIface in this.wlan.Interfaces)
                {
                    // Only connected interfaces are scanned; with several, the last connected
                    // network found wins.
                    if (String.Compare(wlanIface.InterfaceState.ToString(), "Connected") == 0)
                    {
                        Wlan.WlanAvailableNetwork[]    wlanAvailableNetworks;
                        try
                        {
                            wlanAvailableNetworks = wlanIface.GetAvailableNetworkList(Wlan.WlanGetAvailableNetworkFlags.IncludeAllManualHiddenProfiles);
                            foreach (Wlan.WlanAvailableNetwork network in wlanAvailableNetworks)
                            {
                                if ((network.flags & Wlan.WlanAvailableNetworkFlags.Connected) == Wlan.WlanAvailableNetworkFlags.Connected)
                                {
                                    // Only the first SSIDLength bytes of the fixed SSID array are
                                    // decoded, so trailing unused bytes are not included.
                                    strSSID = Encoding.ASCII.GetString(network.dot11Ssid.SSID, 0, (int)network.dot11Ssid.SSIDLength);
                                }


                            }
                        }
                        catch
                        {
                            // Any failure listing networks ends the check with 0 rather than
                            // trying other interfaces.
                            return 0;
                        }


                    }
                }



                if (strSSID != string.Empty)
                {
                    Console.WriteLine("Current Connected SSID: {0}", strSSID);

                    if (String.Compare(strSSID, 0, "DIRECT-", 0, "DIRECT-".Length) == 0)
                    {
                        string strIPAddr = LocalIPAddress();
                        // A local address starting with this particular prefix means the wrong
                        // kind of connection, and the check returns 0 before touching MacAddress.
                        if (String.Compare(strIPAddr, 0, "192.168.18", 0, "192.168.18".Length) == 0)
                        {
                            return 0;
                        }
                        Console.WriteLine("lanbeNor AP Connected. IP Address : {0}", strIPAddr);

                        // Takes up to six characters after the prefix; Math.Min guards short
                        // names, e.g. SSID "DIRECT-ab" gives "ab" instead of throwing.
                        tmpMacAddr01 = strSSID.Substring("DIRECT-".Length, Math.Min("010ca9".Length, strSSID.Length - "DIRECT-".Length));

                        // Compares up to six characters; e.g. with MacAddress "aaaaaa" and SSID
                        // "DIRECT-xy12ab-Scan", tmp is "xy12ab", they differ, it is stored and 2
                        // is returned, and the next call with the same SSID returns 1.
                        if (String.Compare(MacAddress, 0, tmpMacAddr01, 0, "010ca9".Length) == 0)
                        {
                            return 1;
                        } 
                        else
                        {
                            MacAddress = tmpMacAddr01;
                            return 2;
                        }
                    }
                }
                else
                {
                    // With no connected SSID found, a wired or otherwise matching IPv4 address
                    // still counts as connected.
                    if (DetectIPAddress())
                    { 
                        return 1;                        
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// True as soon as any IPv4 address of this host starts with the device subnet prefix; IPv6
        /// addresses are skipped.
        /// </summary>
        private bool DetectIPAddress()
        {
            IPHostEntry    ipEntry;
            string       localIP      = string.Empty;

            ipEntry   = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in ipEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                    if (String.Compare(localIP, 0, "192.168.19", 0, "192.168.19".Length) == 0)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the last IPv4 address listed for this host, or an empty string when there is
        /// none.
        /// </summary>
        private string LocalIPAddress()
        {
            IPHostEntry    ipEntry;
            string       localIP      = "";

            ipEntry   = Dns.GetHostEntry(Dns.GetHostName());
            foreach (IPAddress ip in ipEntry.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork)
                {
                    localIP = ip.ToString();
                }
            }
            return localIP;
        }

        /// <summary>
        /// Sends no command; it only reads the first ack on the freshly opened connection, and Scan
        /// treats 11 as the go-ahead.
        /// </summary>
        private int StartScan()
        {
            byte[] ackBuf = new byte[16];


            return DevAckMsg(ref ackBuf);
        }

        /// <summary>
        /// Two-phase transfer: a size request answered by "jpegsize" followed by a 4-byte integer,
        /// then a data request answered by exactly that many bytes; returns the size, or 0 with a
        /// null buffer when the header does not match or the size is not positive.
        /// </summary>
        private int ReadJpegData(out byte[] bJpegBuff)
        {
           
            byte[] ackBuf     = new byte[16];
            int jpegSize      = 0;
            int RevBuffStrLen = "jpegsize".Length;
            int rxBytes       = 0;

            SendCmd(3221278720u);

            Sleep(500);

            rxBytes    = clientSocket.Receive(ackBuf, 0, ackBuf.Length, SocketFlags.None);
            if (rxBytes > 0)
            {
                // Decodes exactly the 8 header bytes regardless of rxBytes, so a reply shorter
                // than 12 bytes leaves stale zeros from the new buffer in the size.
                string strJpegSize = Encoding.UTF8.GetString(ackBuf, 0, RevBuffStrLen);
                if (String.Compare(strJpegSize, "jpegsize") == 0)
                {
                    // The integer sits right after the 8-character tag, at offsets 8 to 11 of the
                    // 16-byte ack, read in machine byte order.
                    jpegSize = BitConverter.ToInt32(ackBuf, RevBuffStrLen);
                    Console.WriteLine("JpegSize: {0}", jpegSize);
                }
                else
                {
                    bJpegBuff = null;
                    return 0;
                }
            }

            if (jpegSize <= 0)
            {
                bJpegBuff = null;
                return 0;
            }

            bJpegBuff = new byte[jpegSize];

            Sleep(500);

            SendCmd(3758157824u);

            // Read whole picture at onece. May occur some problems on the high level mode
            // example: other app also read the picture.
            int totalJpegSize = 0;
            while (true)
            {
                Thread.Sleep(100);                                 //wait some datas

                // Each Receive asks only for the bytes still missing, so data lands contiguously
                // and the loop ends exactly at jpegSize; e.g. 100000 expected after 60000 received
                // requests 40000 at offset 60000.
                rxBytes = clientSocket.Receive(bJpegBuff, totalJpegSize, jpegSize - totalJpegSize, SocketFlags.None);
                if (rxBytes == 0)
                {
                    // A zero-byte read means the peer closed mid-transfer; it is turned into an
                    // exception so Scan's catch reports it.
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                if (rxBytes > 0)
                {
                    totalJpegSize += rxBytes;
                    Console.WriteLine("RevJpegSize: {0}", totalJpegSize);
                    if (jpegSize == totalJpegSize)
                    {
                        break;
                    }
                }
            }
            Console.WriteLine("ReadJpegData Done.");
            return jpegSize;
        }

        /// <summary>
        /// Reads raw preview data in chunks of at most 38400 bytes into an 8 MiB buffer until the
        /// stream ends with the "previewend" marker, pushing progress to the window as it grows.
        /// </summary>
        private int ReadPreviewData(out byte[] bPreviewBuff)
        {
            int rxBytes        = 0;
            int totalBytes     = 0;
            int totalLines     = 0;

            bPreviewBuff = new byte[8388608];

            SendCmd(808468544u);
            Sleep(500);

            while (true)
            {
                Thread.Sleep(100);                                   //wait some datas
                rxBytes    = clientSocket.Receive(bPreviewBuff, totalBytes, Math.Min(38400, bPreviewBuff.Length - totalBytes), SocketFlags.None);
                if (rxBytes == 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                if (rxBytes > 0)
                {
                    // A reply of exactly 11 bytes in total is checked for the 10-character
                    // "nodatasend" marker, which ends the preview with 0 lines.
                    if (totalBytes + rxBytes == 11)
                    {
                        string strBuf = Encoding.UTF8.GetString(bPreviewBuff, 0, "nodatasend".Length);
                        if (String.Compare(strBuf, "nodatasend") == 0)
                        {
                            totalLines = 0;
                            Console.WriteLine("ReadPreviewData Done. TotalLines: No data send");
                            return totalLines;
                        }
                    }
                    totalBytes += rxBytes;
                    Console.WriteLine("RevRawSize: {0}", totalBytes);

                    // notify partial preview update.
                    if (totalLines != (totalBytes / 38400 * 20))
                    {
                        totalLines = ( totalBytes / 38400 * 20 );
                        Console.WriteLine("ReadLines: {0}", totalLines);
                        mainWnd.Notify_Scan(7, totalLines, bPreviewBuff);
                    }

                    // Looks for the 10-character end marker starting 11 bytes before the end of
                    // the data received so far; Math.Max keeps the offset non-negative for the
                    // first tiny reads.
                    String pfbuf = Encoding.UTF8.GetString(bPreviewBuff, Math.Max(0, totalBytes - 11), "previewend".Length);
                    if (String.Compare(pfbuf, "previewend") == 0)
                    {
                        break;
                    }
                }
            }
            // The final count divides all received bytes, marker included, by 1920, so e.g. 192011
            // bytes yields 100 lines.
            totalLines = totalBytes / 1920;
            Console.WriteLine("ReadPreviewData Done. TotalLines: {0}", totalLines);
            return totalLines;
        }

        /// <summary>
        /// Whole scan on one connection: wait for the start ack, stream the preview with progress
        /// notifications, then fetch the JPEG, notifying 18 at start, 19 when the preview is empty,
        /// 8 with the preview buffer, and 9 with the JPEG size and bytes.
        /// </summary>
        public void Scan()
        {
            int sta             = 0;
            byte[] pJpegBuff;
            int jpegSize        = 0;
            int totalLines      = 0;

            this.isCancelScanPressed = false;
            this.isStopScanPressed   = false;

            try
            {
                OpenSocket();
                sta = StartScan();
                if (sta == 11)    // scan begin
                {
                    mainWnd.Notify_Scan(18, 0, null);

                    totalLines = ReadPreviewData(out pJpegBuff);

                    if (totalLines == 0)
                    {
                        mainWnd.Notify_Scan(19, 0, null);
                    }
                    else
                    {
                        mainWnd.Notify_Scan(8, totalLines, pJpegBuff);
                        // Reuses pJpegBuff for the JPEG after the preview was handed to the
                        // window, so the window keeps the preview buffer it received.
                        jpegSize = ReadJpegData(out pJpegBuff);

                        mainWnd.Notify_Scan(9, jpegSize, pJpegBuff);
                    }
                }
                else
                {
                    // Any start ack other than 11 (no paper, busy, low battery and so on) is
                    // forwarded to the window and the scan ends.
                    mainWnd.Notify_Scan(sta, 0, null);
                }
                CloseSocket();
            }
            catch (Exception ex)
            {
                // Checked before the error path so a user abort, which surfaces as a socket
                // exception, is not shown as an error dialog.
                if (this.isCancelScanPressed)
                {
                    mainWnd.Notify_Scan(17, 0, null);
                    CloseSocket();
                }
                else if (this.isStopScanPressed)
                {
                    mainWnd.Notify_Scan(19, 0, null);
                    CloseSocket();
                }
                else
                {
                    Console.WriteLine(ex.ToString());
                    MessageBox.Show(ex.Message);
                    mainWnd.Notify_Scan(0, 0, null);
                    CloseSocket();
                }
            }
        }

        /// <summary>
        /// Meant to be called from another thread while Scan or Calibrate blocks; the flag must be
        /// set before closing so the catch block sees it.
        /// </summary>
        public void CancelScan()
        {
            this.isCancelScanPressed = true;
            CloseSocket();
        }

        public void StopScan()
        {
            this.isStopScanPressed = true;
            CloseSocket();

        }

        /// <summary>
        /// Blocks for ms milliseconds by waiting on an event nothing ever sets, so WaitOne always
        /// returns after the timeout.
        /// </summary>
        private void Sleep(int ms)
        {
            using (ManualResetEvent mre = new ManualResetEvent(false))
            {
                mre.WaitOne(ms);
            }
        }
    }
}
