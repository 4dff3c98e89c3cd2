namespace OBVATO.Cat.Core.Telemetry.Events;

/// <summary>
/// A sign-in and whether it succeeded; the email is kept only as its hash.
/// </summary>
public class SignInEvent : TelemetryEvent
{
    public override string EventCode => "sign_in";

    public string EmailHash { get; }

    public bool IsSuccesssfull { get; set; }

    public SignInEvent(string email)
    {
        EmailHash = HashValue((email ?? string.Empty).Trim().ToLowerInvariant());
    }
}
