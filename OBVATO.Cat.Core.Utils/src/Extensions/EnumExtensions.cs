/*
 * Returns the DescriptionAttribute text on an enum value's named field, which it finds by
 * reflection, and otherwise returns the value's ToString form.
 */
namespace OBVATO.Cat.Core.Utils.Extensions;

using System.ComponentModel;
using System.Reflection;

public static class EnumExtensions
{
	public static string GetDescription(this Enum value)
	{
		if (value == null)
		{
			return string.Empty;
		}

		Type type = value.GetType();
		string? name = Enum.GetName(type, value);

		// Undefined or combined numeric values have no name.
		if (name == null)
		{
			return value.ToString();
		}

		FieldInfo? field = type.GetField(name);

		if (field == null)
		{
			return value.ToString();
		}

		DescriptionAttribute? attr = field.GetCustomAttribute<DescriptionAttribute>();

		return attr?.Description ?? value.ToString();
	}
}
