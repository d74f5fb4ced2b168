/*
 * Wraps one UdpClient bound to a local port and exchanges datagrams with a single target host and
 * port. The constructor calls init, which checks that the target name resolves, binds the socket
 * and starts an asynchronous receive loop. Each completed receive records the sender's endpoint,
 * enqueues the payload in recvQue and re-arms itself. The caller drains recvQue through GetQue and
 * sends through SendMesssage or Send. Dispose closes the socket, which ends the receive loop
 * through its ObjectDisposedException branch.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace SerialDebugger3
{
    //--------------
    // UDP送受信クラス
    //--------------
    public class udpSender
    {
        private bool disposed = false;
        public UdpClient udpClient = null;
        public int localPort { get; set; }
        public int recievePort { get; set; }
        public string recieveAddress { get; set; }
        public string TargetIpString { get; set; }
        public int targetPort { get; set; }

        /// <summary>
        /// True only when init succeeded during construction; a failure has already been shown to
        /// the user in a message box.
        /// </summary>
        public bool alived { get; set; } = false;

        ConcurrentQueue<byte[]> newQue = new ConcurrentQueue<byte[]>();
        /// <summary>
        /// Written from the receive callback's thread and read by GetQue, hence the concurrent
        /// queue.
        /// </summary>
        public ConcurrentQueue<byte[]> recvQue = new ConcurrentQueue<byte[]>();
        //----------
        // コンストラクタ
        //----------
        public udpSender(string localIp = "127.0.0.1", int Localport = 12001, int Targetport = 12002)
        {
            TargetIpString = localIp;
            localPort = Localport;
            // -1 means no datagram has been received yet, or the socket was found closed.
            recievePort = -1;
            targetPort = Targetport;
            recieveAddress = "";
            string err_str;

            // ポート開放
            if (!init(out err_str))
            {
                MessageBox.Show(err_str);
                alived = false;
                return;
            }

            alived = true;
        }


        //デストラクタ
        ~udpSender()
        {
            Dispose(true);
        }
        //リソースの解放
        protected virtual void Dispose(bool disposing)
        {
            //既に破棄されているか調べる
            if (disposed)
                return;

            // Closing the client makes a pending receive end; the callback catches the resulting
            // ObjectDisposedException and stops re-arming.
            if (disposing)
            {
                //マネージリソースの後始末をする
                if (udpClient != null)
                {
                    udpClient.Close();
                    udpClient.Dispose();
                    udpClient = null;
                }
                // キューのクリア
                ClearQue();
            }

            //破棄されていることを記録する
            disposed = true;
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        public void Close()
        {
            Dispose();
        }

        //------------
        // ホスト名からIPアドレスへ
        //------------
        public string IpFromHostName(string host)
        {
            string result = "";

            IPAddress ipaddr;
            // A literal address string is returned unchanged, with no DNS lookup.
            if (IPAddress.TryParse(host, out ipaddr))
            {
                result = host;
            }
            else
            {
                IPHostEntry ipentry = Dns.GetHostEntry(host);
                // Takes the last entry of the resolved list; for a host resolving to two
                // addresses, the second one is returned.
                result = ipentry.AddressList[ipentry.AddressList.Length - 1].ToString();
            }
            return result;
        }
        //--------------
        // 受信用ソケット初期化
        //--------------
        public bool init(out string err_str)
        {
            err_str = "";

            // Re-running init discards datagrams queued by an earlier socket.
            ClearQue();

            try
            {
                // 開始
                IpFromHostName(TargetIpString);
            }
            catch (Exception e)
            {
                err_str = e.Message;
                udpClient = null;
                return false;
            }

            // UDPClient の生成
            IPEndPoint localEP = new IPEndPoint(IPAddress.Any, localPort);
            try
            {
                udpClient = new UdpClient(localEP);
                // The client is passed as state so each callback works on the socket that started
                // that receive, not whatever the field holds later.
                udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
            }
            catch (SocketException e)
            {
                err_str = string.Format( "ソケットオープンエラー  ({0}/{1})", e.Message, e.ErrorCode);
                // A bind failure, such as the port already being in use, leaves the field null so
                // init returns false.
                udpClient = null;
            }
            return (udpClient != null);
        }

        // 受信時のコールバック
        private void ReceiveCallback(IAsyncResult ar)
        {
            UdpClient udpClient = (UdpClient)ar.AsyncState;
            IPEndPoint remoteEP = null;
            byte[] recvBytes;
            try
            {
                recvBytes = udpClient.EndReceive(ar, ref remoteEP);
            }
            catch (SocketException e)
            {
                Console.WriteLine("受信エラー({0}/{1})", e.Message, e.ErrorCode);
                // 受信再開 (閉じたポートへの送信後の接続リセットなどで受信を止めない)
                RestartReceive(udpClient);
                return;
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Socketは閉じられています。");
                recievePort = -1;
                return;
            }
            // Only the sender of the most recent datagram is kept; each receive overwrites these
            // two properties.
            recievePort = remoteEP.Port;
            recieveAddress = remoteEP.Address.ToString();

            recvQue.Enqueue(recvBytes);

            // 受信再開
            RestartReceive(udpClient);
        }

        // 受信再開 (閉じられていれば終了)
        private void RestartReceive(UdpClient udpClient)
        {
            try
            {
                udpClient.BeginReceive(new AsyncCallback(ReceiveCallback), udpClient);
            }
            catch (ObjectDisposedException)
            {
                Console.WriteLine("Socketは閉じられています。");
                recievePort = -1;
            }
        }
        //--------------
        // メッセージ送信
        //--------------
        public bool SendMesssage(string sendMsg)
        {
            bool ret = false;
            // With no open socket both send methods return false without attempting anything.
            if (udpClient != null)
            {
                byte[] sendBytes = Encoding.UTF8.GetBytes(sendMsg);

                try
                {
                    // The message is sent as UTF-8 bytes; the target is given as a host string, so
                    // the client resolves it on each send.
                    udpClient.Send(sendBytes, sendBytes.Length, TargetIpString, targetPort);
                    ret = true;
                }
                catch (SocketException e)
                {
                    Console.WriteLine("送信エラー({0}/{1})", e.Message, e.ErrorCode);
                }
                catch (ObjectDisposedException)
                {
                    Console.WriteLine("送信エラー : Socketは閉じられています。");
                }
            }
            return ret;
        }
        public bool Send(byte[] sendBytes, int length)
        {
            bool ret = false;
            if (udpClient != null)
            {
                try
                {
                    // Only the first length bytes of the buffer are sent, letting a caller reuse a
                    // larger buffer.
                    udpClient.Send(sendBytes, length, TargetIpString, targetPort);
                    ret = true;
                }
                catch (SocketException e)
                {
                    Console.WriteLine("送信エラー({0}/{1})", e.Message, e.ErrorCode);
                }
                catch (ObjectDisposedException)
                {
                    Console.WriteLine("送信エラー : Socketは閉じられています。");
                }
            }
            return ret;
        }
        //---------------
        // キューのクリア
        //---------------
        public void ClearQue()
        {
            // Replaces the queue with a new empty one instead of dequeuing the old one's items.
            recvQue = new ConcurrentQueue<byte[]>();
        }

        //--------------
        // Queから所得
        //-------------
        public bool GetQue(ref List<byte[]> msg, int timeout = 100)
        {
            bool ret = false;

            // The list is always emptied first, so an empty queue gives false and an empty list.
            msg.Clear();
            if (recvQue.Count >= 1)
            {
                // The cutoff is fixed at 10 ms after the call and does not use the timeout
                // argument. For example, at tick 5000 the cutoff is 5010: the loop keeps
                // dequeuing, and it stops after the first item taken once the tick passes 5010.
                // Items left behind stay for the next call.
                long timeout_check = GeneralUtils.getSysTickMs() + 10;
                while (recvQue.Count > 0)
                {
                    if (recvQue.TryDequeue(out var tmp))
                    {
                        msg.Add(tmp);
                        ret = true;

                        if (timeout_check < GeneralUtils.getSysTickMs()) break;
                    }
                }
            }
            return ret;
        }

    }
}
