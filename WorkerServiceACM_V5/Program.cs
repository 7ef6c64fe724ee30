namespace WorkerServiceACM_V5
{
    public class Program
    {
        public static void Main(string[] args)
        {
            CreateHost(args).Run();
        }

        /// <summary>
        /// The generic host with Worker as its hosted service. AddWindowsService lets it run as a
        /// Windows service and does nothing elsewhere.
        /// </summary>
        public static IHost CreateHost(string[] args)
        {
            var builder = Host.CreateApplicationBuilder(args);
            builder.Services.AddWindowsService();
            builder.Services.AddHostedService<Worker>();
            return builder.Build();
        }
    }
}
