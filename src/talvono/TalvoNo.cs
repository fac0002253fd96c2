/*
 * Runs as a Windows service named TalvoNo. The constructor creates the TalvoNo source in the
 * Application event log when it is missing, and OnStart hands that log to
 * MessageHandler.StartServer.
 */
using System.Diagnostics;
using System.ServiceProcess;

namespace TalvoNo
{
    class TalvoNo : ServiceBase
    {
        private EventLog eventLog1;

        public TalvoNo()
        {
            ServiceName = "TalvoNo";
            eventLog1 = new EventLog();
            if (!EventLog.SourceExists("TalvoNo"))
            {
                EventLog.CreateEventSource("TalvoNo", "Application");
            }
            eventLog1.Source = "TalvoNo";
        }

        protected override void OnStart(string[] args)
        {
            MessageHandler.StartServer(eventLog1);
        }
    }
}
