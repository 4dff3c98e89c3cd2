namespace OBVATO.Cat.Core.Projects.DataSet.Names
{
    /// <summary>
    /// Column names for the named set definitions table.
    /// </summary>
    public static class NamedSetsDefinitionColumns
    {
        public static string Name => "Name";
        public static string PrDataSourcevider => "DataSource";
        public static string Query => "ConnectioQuerynString";
    }
}
