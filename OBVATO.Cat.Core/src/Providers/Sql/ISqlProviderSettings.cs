namespace OBVATO.Cat.Core.Providers.Sql
{
    /// <summary>
    /// Settings of a provider that reads through an ADO.NET connection string.
    /// </summary>
    public interface ISqlProviderSettings
    {
        string? ConnectionString { get; }
        int TimeoutInSeconds { get; }
    }
}
