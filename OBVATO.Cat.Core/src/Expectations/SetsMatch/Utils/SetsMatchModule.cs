/*
 * Registers the set comparison services with Autofac: SetsComparator as itself, and
 * KeyColumnsLocator and KeyComparator under the interfaces that SetsComparator's constructor
 * takes.
 */
using Autofac;
using OBVATO.Cat.Core.Expectations.Utils.SetsComparison;
using Module = Autofac.Module;

namespace OBVATO.Cat.Core.Expectations.SetsMatch.Utils;

public class SetsMatchModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SetsComparator>().AsSelf();
        builder.RegisterType<KeyColumnsLocator>().As<IKeyColumnsLocator>();
        builder.RegisterType<KeyComparator>().As<IKeyComparator>();
    }
}
