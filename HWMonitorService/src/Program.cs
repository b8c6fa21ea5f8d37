/*
 * Runs the service as a console program when started interactively, keeping it alive until Enter
 * is pressed, and otherwise hands it to the service control manager.
 */
using System;
using System.ServiceProcess;

namespace HWMonitorService
{
    static class Program
    {
        /// <summary>
        /// 對應的應用程式主要進入點。
        /// </summary>
        static void Main()
        {
            if (Environment.UserInteractive)
            {
                // 透過傳入的參數啟動服務
                HWMonitorService service = new HWMonitorService();
                // Returns at once; the real setup runs on the delay timer about 5 seconds later.
                service.Start(null);

                Console.WriteLine("服務已啟動，請按下 Enter 鍵關閉服務...");
                Console.ReadLine();

                // 服務結束後進行一些動作
                service.Stop();
                Console.WriteLine("服務已關閉");
            }
            else
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new HWMonitorService() };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
