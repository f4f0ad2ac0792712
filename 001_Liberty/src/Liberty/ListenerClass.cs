/*
 * Base for the applicator links: each subclass opens and closes its own channel and sends text,
 * and callers use only these three abstract methods.
 */
using System.Collections.Generic;
using System.Threading;
using log4net;
namespace Liberty
{
    public abstract class ListenerClass
    {
        public static readonly ILog log = LogManager.GetLogger("Application");
        public Thread communicationThread;
        public static volatile bool listen;
        public static ListenerClass Instance { get; set; }

        public abstract bool StartListener(Dictionary<string, string> configParameters);

        public abstract bool StopListener();

        public abstract void sendData(string data);

        private bool isRunning { get { return communicationThread.IsAlive; } }
    }
}
