namespace OBVATO.Cat.Core.Providers.PowerBI.v2
{
    /// <summary>
    /// Settings of the Power BI provider: the name of the file open in Power BI Desktop (its
    /// window title) and the DAX query. Timeout is in seconds; the parser defaults it to 0.
    /// </summary>
    public class PowerBIProviderSettings : ProviderSettings
    {
        public string File { get; set; } = default!;
        public int TimeoutInSeconds { get; set; }
    }
}
