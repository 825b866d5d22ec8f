using System;
using System.Linq;
using System.Windows;

namespace RtmsTemplateMgr
{
    public partial class App : Application
    {
        /// <summary>
        /// "/RTMS", in any case, starts the program in RTMS mode, which offers "Open in RTMS".
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            AppState.IsRTMSMode = e.Args.Any(x => string.Equals(x, "/RTMS", StringComparison.OrdinalIgnoreCase));
        }
    }
}
