/*
 * Reports this agent as alive to the service. The constructor builds one REST client from the URL
 * and token, and each SendHeartBeat call sends the pool ID and agent name through that client.
 */
using OBVATO.Cat.Core.Services;
using System;

namespace OBVATO.Cat.Core.Agent;

public class Agent(string securityToken, string serviceUrl, string agentName, Guid poolID)
{
    private readonly string securityToken = securityToken;
    private readonly string serviceUrl = serviceUrl;
    private readonly string agentName = agentName;
    private readonly Guid poolID = poolID;
    private readonly ICatRestClient heartBeatRestClient = new CatRestClientFactory(serviceUrl, securityToken).GetCatRestClient();

    public void SendHeartBeat()
    {
        this.heartBeatRestClient.HeartBeat(this.poolID, this.agentName);
    }
}
