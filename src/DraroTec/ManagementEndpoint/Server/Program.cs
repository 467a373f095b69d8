using System;
using CytaTro.Server.DraroTec;

namespace DraroTec.ManagementEndpoint.Server
{
    public class Program
    {
        // Usage: [module folder]; reads one base64 request a line from standard input
        public static void Main(string[] args)
        {
            var service = new RoyalMGServiceImpl { ModulePath = args.Length > 0 ? args[0] : null };
            var config = new RoyalMGConfigBase();

            string? line;
            while ((line = Console.ReadLine()) != null)
            {
                Console.WriteLine(service.DelegateRequestToModules(line, config));
            }
        }
    }
}
