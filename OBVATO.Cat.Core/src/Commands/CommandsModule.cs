/*
 * Autofac module that registers each command type, plus ProjectOpener, under its own concrete
 * type.
 */
using Autofac;

namespace OBVATO.Cat.Core.Commands;

public class CommandsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // AsSelf means callers resolve the concrete class, not an interface, and Autofac's default
        // scope gives a new instance per resolve, so results stored on a command are not shared.
        builder.RegisterType<OpenProjectCommand>().AsSelf();
        builder.RegisterType<NewProjectCommand>().AsSelf();
        builder.RegisterType<GetProjectTemplatesCommand>().AsSelf();
        builder.RegisterType<ReloadProjectCommand>().AsSelf();
        builder.RegisterType<ExecuteTestsCommand>().AsSelf();
        builder.RegisterType<GetCatInstanceCommand>().AsSelf();
        builder.RegisterType<SetLicenseKeyCommand>().AsSelf();
        builder.RegisterType<InvokeCommandCommand>().AsSelf();
        builder.RegisterType<TestDataSourceCommand>().AsSelf();
        builder.RegisterType<SaveProjectCommand>().AsSelf();
        builder.RegisterType<GenerateTestsCommand>().AsSelf();
        builder.RegisterType<ProjectOpener>().AsSelf();
    }
}
