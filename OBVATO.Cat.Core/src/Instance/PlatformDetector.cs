using OBVATO.Cat.Core.Exceptions;
using OBVATO.Cat.Core.Instance;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace OBVATO.Cat.Core.Instance;

/// <summary>
/// Utility class to help detect the current runtime platform (locally and in the cloud).
/// </summary>
public class PlatformDetector : IPlatformDetector
{
    /// <summary>
    /// Both fields are needed because null is itself a cached result, meaning no platform was
    /// found.
    /// </summary>
    private string? _cachedResult;
    private bool _hasCachedResult;

    /// <summary>
    /// Detect the current runtime platform (locally and in the cloud).
    /// </summary>
    /// <returns>The detected platform name</returns>
    public string? DetectPlatform()
    {
        // Detection runs once per instance, and even a failed run is cached as null, so the
        // environment is never read a second time.
        if (_hasCachedResult)
        {
            return _cachedResult;
        }

        try
        {        
            _cachedResult = DetectPlatformInternal();
            _hasCachedResult = true;
            return _cachedResult;
        }
        catch
        {
            // Do not propagate exceptions from platform detection to not break the app
            _cachedResult = null;
            _hasCachedResult = true;
            return null;
        }
    }

    /// <summary>
    /// The first match wins, so the order sets priority. CI platforms come before Kubernetes, and
    /// Kubernetes comes before the Docker and Podman file checks, which run only on Linux.
    /// </summary>
    private static string? DetectPlatformInternal()
    {
        // First check specific environment variables as these are most reliable
        if (HasEnvironmentVariable("GITHUB_ACTIONS"))
        {
            return "GitHub Actions";
        }

        if (HasEnvironmentVariable("GITLAB_CI"))
        {
            return "GitLab CI";
        }

        if (HasEnvironmentVariable("TF_BUILD") || HasEnvironmentVariable("AZURE_PIPELINES"))
        {
            return "Azure DevOps";
        }

        // BUILD_ID is a broad name. If another tool sets it, the result is Jenkins unless an
        // earlier check matched first.
        if (HasEnvironmentVariable("JENKINS_URL") || HasEnvironmentVariable("BUILD_ID"))
        {
            return "Jenkins";
        }

        if (HasEnvironmentVariable("TEAMCITY_VERSION"))
        {
            return "TeamCity";
        }

        if (HasEnvironmentVariable("CIRCLECI"))
        {
            return "CircleCI";
        }

        if (HasEnvironmentVariable("TRAVIS"))
        {
            return "Travis CI";
        }

        if (HasEnvironmentVariable("BITBUCKET_PIPELINE_UUID"))
        {
            return "Bitbucket Pipelines";
        }

        if (HasEnvironmentVariable("APPVEYOR"))
        {
            return "AppVeyor";
        }

        if (HasEnvironmentVariable("CODEBUILD_BUILD_ID"))
        {
            return "AWS CodeBuild";
        }

        if (HasEnvironmentVariable("BUILDER_OUTPUT") || HasEnvironmentVariable("CLOUD_BUILD_ID"))
        {
            return "Google Cloud Build";
        }

        if (HasEnvironmentVariable("KUBERNETES_SERVICE_HOST") || HasEnvironmentVariable("KUBERNETES_PORT"))
        {
            return "Kubernetes";
        }

        // Check for specific container runtimes (but these are less important than CI/CD platforms)
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
        {
            // Docker is checked first, so a container that shows both Docker and Podman signs is
            // reported as Docker.
            if (IsRunningInDocker())
            {
                return "Docker";
            }
            
            if (IsRunningInPodman())
            {
                return "Podman";
            }
        }

        // No platform detected - return null to indicate no specific platform identified
        return null;
    }

    private static bool HasEnvironmentVariable(string variableName)
    {
        try
        {
            // Check if the environment variable exists and has a non-empty value
            var value = Environment.GetEnvironmentVariable(variableName);
            // A variable that is set but empty counts as absent.
            return !string.IsNullOrEmpty(value);
        }
        catch
        {
            // Environment variable access might fail if insufficient permissions
            return false;
        }
    }

    /// <summary>
    /// Detects Docker by checking for /.dockerenv file and cgroup information
    /// </summary>
    private static bool IsRunningInDocker()
    {
        try
        {
            // The /.dockerenv file is created by Docker in containers
            if (File.Exists("/.dockerenv"))
            {
                return true;
            }

            // Modern Docker/containerd containers often have cgroup indicators
            if (File.Exists("/proc/self/cgroup"))
            {
                var cgroupContent = File.ReadAllText("/proc/self/cgroup");
                // Docker containers typically have cgroup paths containing "/docker" or "/docker-"
                if (cgroupContent.Contains("/docker") || cgroupContent.Contains("/docker-"))
                {
                    return true;
                }
            }
        }
        catch
        {
            // If file access fails, assume not in Docker
        }

        return false;
    }

    /// <summary>
    /// Detects Podman by checking cgroup information
    /// </summary>
    private static bool IsRunningInPodman()
    {
        try
        {
            // Podman containers typically have cgroup paths containing "/libpod-"
            if (File.Exists("/proc/self/cgroup"))
            {
                var cgroupContent = File.ReadAllText("/proc/self/cgroup");
                if (cgroupContent.Contains("/libpod-"))
                {
                    return true;
                }
            }

            // Alternative: check for Podman-specific environment variables
            if (HasEnvironmentVariable("container") && Environment.GetEnvironmentVariable("container") == "podman")
            {
                return true;
            }
        }
        catch
        {
            // If detection fails, assume not in Podman
        }

        return false;
    }
}
