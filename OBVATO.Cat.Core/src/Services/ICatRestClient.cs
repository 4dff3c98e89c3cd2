/*
 * Calls offered by the Cat online service: sign-in, agent heartbeats, and listing project
 * templates or downloading one as raw bytes.
 */
using System;
using System.Collections.Generic;
using OBVATO.Cat.Core.Projects.Templates;

namespace OBVATO.Cat.Core.Services;

public interface ICatRestClient
{
    string SignIn(string email, string password);

    void HeartBeat(Guid poolID, string testExecutorName);

    IEnumerable<ProjectTemplate> GetProjectTemplates();

    byte[] GetProjectTemplate(string templateCode);    
}
