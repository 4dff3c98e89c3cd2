/*
 * Autofac module that binds the utility interfaces to their implementations. PathResolver is one
 * shared instance, while the parser and the formatter get a new instance on each resolve.
 */
namespace OBVATO.Cat.Core.Utils;

using Autofac;
using OBVATO.Cat.Core.Utils.FilePathResolver;
using OBVATO.Cat.Core.Utils.SimpleSelectParser;
using OBVATO.Cat.Core.Utils.TableFormatting;

public class UtilsModule
	: Module
{
	protected override void Load(ContainerBuilder builder)
	{
		builder.RegisterType<SelectParser>().As<ISelectParser>();
		builder.RegisterType<TableFormatter>().As<ITableFormatter>();
		builder.RegisterType<PathResolver>().As<IPathResolver>().SingleInstance();
	}
}
