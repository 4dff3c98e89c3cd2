/*
 * Registers SetsSchemaComparator with Autofac so it resolves as its own type.
 */
using Autofac;

namespace OBVATO.Cat.Core.Expectations.Utils.SetsComparison;

public class SetsComparisonModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        builder.RegisterType<SetsSchemaComparator>().AsSelf();
    }
}
