/*
 * Two sources for checks: the portal or the machine.
 */
namespace OBVATO.Cat.Core.Instance.Limitations;

public enum ChecksSource { Portal, Machine }
