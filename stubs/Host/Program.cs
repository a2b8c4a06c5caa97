// Stand-in for the host platform's start-up: loads the plug-in with the stand-in analyzer, serves
// until ExitApp or Ctrl+C, then shuts the plug-in down.
using System;
using Pelrivia.Platform.NetworkRemoteControl.Plugins;

namespace Pelrivia.AnalysisPlatform.StandIn
{
    static class Program
    {
        static void Main()
        {
            var analyzer = new StandInAnalyzer();
            using (var plugin = new AnalyzerNetworkRemoteController())
            {
                plugin.InitializeController(analyzer);
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    analyzer.ExitRequested.Set();
                };
                Console.WriteLine($"Serving Pelrivia.AnalyzerRemoteControl:{plugin.Endpoints}");
                analyzer.ExitRequested.Wait();
            }
        }
    }
}
