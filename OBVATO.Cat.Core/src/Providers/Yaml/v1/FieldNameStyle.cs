/*
 * How field names are formed: from the current key only, or from the parent key and the current
 * key.
 */
namespace OBVATO.Cat.Core.Providers.Yaml.v1;

public enum FieldNameStyle { CurrentKeyOnly, ParentKeyAndCurrentKey }
