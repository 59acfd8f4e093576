// Stand-in for MHLab PATCH's Debugger: no log server; sending the log file is only logged.
using UnityEngine;

namespace MHLab.PATCH.Debugging
{
    public static class Debugger
    {
        public static void SendLogfile()
        {
            Debug.Log("Debugger: log file not sent (no log server)");
        }
    }
}
