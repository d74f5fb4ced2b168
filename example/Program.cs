/*
 * Sends each extra command-line argument as a UDP message to the target, then prints every
 * datagram received over the next ten seconds as UTF-8 text before closing. Exit code 2 means too
 * few arguments, 1 means the port could not be opened, and 0 means success.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SerialDebugger3
{
    //--------------
    // udpSender 使用例
    //--------------
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.WriteLine("usage: Example.exe <target host> <local port> <target port> [message ...]");
                return 2;
            }

            // ポート開放 (失敗時はコンストラクタがメッセージボックスを表示済み)
            udpSender udp = new udpSender(args[0], int.Parse(args[1]), int.Parse(args[2]));
            if (!udp.alived)
            {
                return 1;
            }

            // メッセージ送信
            for (int i = 3; i < args.Length; i++)
            {
                udp.SendMesssage(args[i]);
            }

            // 10秒間受信して表示
            List<byte[]> msg = new List<byte[]>();
            long end = GeneralUtils.getSysTickMs() + 10000;
            while (GeneralUtils.getSysTickMs() < end)
            {
                // When nothing is queued, sleeping 10 ms stops the loop from spinning; GetQue
                // leaves msg empty in that case, so the foreach below prints nothing.
                if (!udp.GetQue(ref msg))
                {
                    Thread.Sleep(10);
                }
                foreach (byte[] data in msg)
                {
                    // The address and port are read after the batch is fetched, so every line in
                    // one batch shows the same values.
                    Console.WriteLine("[{0} ({1})] > {2}", udp.recieveAddress, udp.recievePort, Encoding.UTF8.GetString(data));
                }
            }

            udp.Close();
            return 0;
        }
    }
}
