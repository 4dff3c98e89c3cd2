/*
 * An immutable record that pairs an integer Granted count with a NotGrantedMessage text.
 */
namespace OBVATO.Cat.Core.Executors;

public sealed record ChecksAllowance(int Granted, string NotGrantedMessage);
