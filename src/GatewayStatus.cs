/*
 * Lifecycle states of the gateway service, delivered through its status events.
 */
namespace OpenClawInstaller
{
    public enum GatewayStatus
    {
        Stopped = 0,
        Starting = 1,
        Running = 2,
        StartError = 3,
    }
}
