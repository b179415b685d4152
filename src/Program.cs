using System.ServiceProcess;

namespace Auto_Update_Time_Online_WinService
{
    static class Program
    {
        /// <summary>
        /// Point d'entrée principal de l'application.
        /// </summary>
        static void Main()
        {
            // The service control manager expects this process to host exactly this one service;
            // Run blocks until it stops.
            System.ServiceProcess.ServiceBase.Run(new System.ServiceProcess.ServiceBase[]{new srvUpdateTime()});
        }
    }
}
