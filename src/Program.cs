/*
 * Builds and runs the ASP.NET Core web host that serves the app inside Electron.NET, with static
 * web assets and the Startup class configuring it.
 */
using ElectronNET.API;

namespace TimeTracking
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateWebHostBuilder(args).Build().Run();
        }

        public static IWebHostBuilder CreateWebHostBuilder(string[] args) =>
            Microsoft.AspNetCore.WebHost.CreateDefaultBuilder(args)
                .UseElectron(args)
                .UseStaticWebAssets() // serves _framework/blazor.server.js from the build output outside Development too
                .UseStartup<Startup>();
    }
}
