/*
 * Registers the simulator's contexts and view models, including the monitoring view model, with a
 * dependency injection service collection through the RegisterService extension.
 */
using ElviLor.Enc.Common;
using ElviLor.Enc.Presentation;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace ElviLor.Enc.Net;

public static class SimulatorBoundaryRegistration {

    public static void RegisterTypes(IServiceCollection services) {

        // The lifetime each type receives is decided inside RegisterService, not here.
        services.RegisterService<SimulatorContext>();
        services.RegisterService<SimulatorPubViewModel>();
        services.RegisterService<SimulatorSubViewModel>();
        services.RegisterService<LoggingViewModel>();
        services.RegisterService<SimulationDataViewModel>();
        services.RegisterService<MonitoringViewModel>();
        services.RegisterService<SimulatorViewModel>();
        services.RegisterService<RecorderSettingContext>();

    }

}
