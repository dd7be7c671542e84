/*
 * Registers the IMelviTec implementation with dependency injection. The production class is
 * registered together with its device services, and the development class on its own. After the
 * provider is built, InitializeServices starts board initialization only when the resolved
 * instance is the production class. Both paths register singletons, which the development class
 * needs because it throws on a second construction.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using HardwareAccess.Services;

namespace MelviTec
{
    public static class MelviTecUtility
    {
        /// <summary>
        /// Registers the device services and the production IMelviTec, all as singletons.
        /// </summary>
        public static void AddServicesForProduction(IServiceCollection services)
        {
            services.AddSingleton<MicroControllerService>();
            services.AddSingleton<PosPaymentService>();
            services.AddSingleton<ScannerService>();
            services.AddSingleton<SignaturePadService>();
            services.AddSingleton<IMelviTec, MelviTecProduction>();
        }

        public static void AddServicesForDevelopment(IServiceCollection services)
        {
            services.AddSingleton<IMelviTec, MelviTecDevelopment>();
        }

        public static Task InitializeServices(IServiceProvider services)
        {
            // Resolving here creates the singleton if nothing has requested it yet.
            var hardware = services.GetRequiredService<IMelviTec>();
            if (hardware is MelviTecProduction production)
                return production.InitBoard();
            return Task.CompletedTask;
        }
    }
}
