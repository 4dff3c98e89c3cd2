/*
 * Signs a user in through the Cat REST client, using the email and password from its parameters.
 * It records the email, and whether sign-in succeeded, in a SignInEvent.
 */
using OBVATO.Cat.Core.Services;
using OBVATO.Cat.Core.Telemetry;
using OBVATO.Cat.Core.Telemetry.Events;
using System;

namespace OBVATO.Cat.Core.Commands;

internal class SignInCommand(Serilog.ILogger logger, ITelemetryService telemetryService, ICatRestClient catOnlineClient) : CatCommand(logger, telemetryService)
{
    private readonly ICatRestClient catOnlineClient = catOnlineClient;

    protected override string CommandName => "sign_in";

    protected override string ErrorMessage => "Failed to sign in.";

    /// <summary>
    /// Throws when the command was given parameters of any other type.
    /// </summary>
    private SignInCommandParameters Parameters => this.CatCommandParameters as SignInCommandParameters ?? throw new Exception();

    public bool IsSuccessful { get; set; }

    protected override void CollectTelemetry()
    {
         ((SignInEvent)this.telemetryEvent! ?? throw new Exception()).IsSuccesssfull = IsSuccessful;
    }

    protected override void CreateTelemetryEvent()
    {
        this.telemetryEvent = new SignInEvent(Parameters.Email);
    }

    protected override void PerformJob()
    {
        try 
        {
            this.catOnlineClient.SignIn(Parameters.Email, Parameters.Password);
            // Set only after SignIn returns without throwing; the string that SignIn returns is
            // not kept.
            IsSuccessful = true;
            logger.Information("Successfully signed in.");
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Failed to signed in.");
            // Rethrown so that the failure still reaches the caller after it is logged.
            throw;
        }
    }
}
