/*
 * Exposes CheckAccess and BeginInvoke(Action) over a dispatcher.
 */
namespace OBVATO.Cat.Core.Logging;

public interface IDispatcherProxy
{
    bool CheckAccess();

    void BeginInvoke(Action action);
}
