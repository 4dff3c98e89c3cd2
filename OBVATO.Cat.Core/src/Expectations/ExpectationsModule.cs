/*
 * Registers expectation services with Autofac. The catalog is one shared instance for the
 * container, while the factory and the set-is-empty helpers get a new instance on each resolve.
 */
using Autofac;
using OBVATO.Cat.Core.Expectations;
using OBVATO.Cat.Core.Expectations.SetIsEmpty.Utils;
using OBVATO.Cat.Core.Instance.CatCatalog;
using System.Reflection;
using Module = Autofac.Module;

namespace OBVATO.Cat.Core.Expectations
{
    public class ExpectationsModule : Module
    {
        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<ExpectationFactory>().As<IExpectationFactory>();            
            builder.RegisterType<CatExpectationCatalog>().As<ICatExpectationCatalog>().SingleInstance();

            Assembly assembly = GetType().Assembly;

            // IsSubclassOf leaves out the base classes themselves. Only public derived types in
            // this assembly are registered, each under its own concrete type.
            builder.RegisterAssemblyTypes(assembly)
                .Where(t => t.IsSubclassOf(typeof(Expectation)) || t.IsSubclassOf(typeof(ExpectationSettingsParser)))
                .PublicOnly()
                .AsSelf();

            builder.RegisterType<SetIsEmptyEvaluator>().AsSelf();
            builder.RegisterType<SetIsEmptyMessageFormatter>().AsSelf();
        }
    }
}
