/*
 * Registers the CAT process's instance services with an Autofac container builder. Nearly all of
 * them are single-instance, so every consumer of a given service shares one object and its state
 * for the container's life. For example, the config manager keeps its loaded config and license
 * key, and the checks counter shares one time provider. The license key parser and the session are
 * created anew on each resolve.
 */
using Autofac;
using OBVATO.Cat.Core.Instance.InvocationContextChecking;
using OBVATO.Cat.Core.Instance.Limitations;
using OBVATO.Cat.Core.Instance.LicenseKeys;
using OBVATO.Cat.Core.Instance.Time;

namespace OBVATO.Cat.Core.Instance {
    /// <summary>
    /// Dependency injection module for the general settings of the running CAT process.
    /// </summary>
    public class InstanceModule : Module {

        /// <summary>
        /// Register types.
        /// </summary>
        /// <param name="builder">Autofac container builder.</param>
        protected override void Load(ContainerBuilder builder) {

            // The time provider is built by a factory call instead of by type, and the Serilog
            // logger is resolved from the container when it is first needed. The one resulting
            // instance is what ChecksCounter uses for its UTC offset.
            _ = builder.Register(context => TimeProviderFactory.Build(context.Resolve<Serilog.ILogger>())).As<TimeProvider>().SingleInstance();
            _ = builder.RegisterType<LicenseKeyParser>().As<ILicenseKeyParser>().As<LicenseKeys.ILicenseKeyParser>();
            _ = builder.RegisterType<EnvironmentLicenseKeyVariableProvider>().As<ILicenseKeyVariableProvider>().SingleInstance();

            _ = builder.RegisterType<LimitationProvider>().As<ILimitationProvider>().SingleInstance();
            _ = builder.RegisterType<ChecksFile>().As<IChecksFile>().SingleInstance();
            _ = builder.RegisterType<ChecksCounter>().As<IChecksCounter>().SingleInstance();
            _ = builder.RegisterType<CatInstanceManager>().As<ICatInstanceManager>().SingleInstance();
            _ = builder.RegisterType<PlatformDetector>().As<IPlatformDetector>().SingleInstance();
            _ = builder.RegisterType<ProcessAncestryProbe>().As<IProcessAncestryProbe>().SingleInstance();
            _ = builder.RegisterType<ScheduleServiceProbe>().As<IScheduleServiceProbe>().SingleInstance();
            _ = builder.RegisterType<SchedulerDetector>().As<ISchedulerDetector>().SingleInstance();
            _ = builder.RegisterType<AgentHostDetector>().As<IAgentHostDetector>().SingleInstance();
            _ = builder.RegisterType<OperatingSystemDetector>().As<IOperatingSystemDetector>().SingleInstance();
            _ = builder.RegisterType<InvocationContextExtractor>().As<IInvocationContextExtractor>().SingleInstance();

            // CatSession is given no lifetime, so Autofac's default applies and each resolve
            // creates a fresh session.
            _ = builder.RegisterType<CatSession>().AsSelf();

        }
    }
}
