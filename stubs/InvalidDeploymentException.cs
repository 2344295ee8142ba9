// Stand-in for System.Deployment.Application.InvalidDeploymentException (ClickOnce, System.Deployment):
// Mono's System.Deployment holds no types, so Ng2Agent.getDeployedVersion, whose catch names this
// exception, failed to load and the agent never activated. Defined here, it is the type that catch
// uses; nothing in that try throws it.
namespace System.Deployment.Application
{
    class InvalidDeploymentException : SystemException
    {
    }
}
