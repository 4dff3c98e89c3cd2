/*
 * Reports whether the process whose id is passed as svchostPid hosts the schedule service.
 */
namespace OBVATO.Cat.Core.Instance.InvocationContextChecking;

public interface IScheduleServiceProbe
{
    bool HostsScheduleService(int svchostPid);
}
