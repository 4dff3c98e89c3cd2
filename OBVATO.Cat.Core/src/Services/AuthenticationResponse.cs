/*
 * Immutable record holding one string, Token, compared by value.
 */
namespace OBVATO.Cat.Core.Services;

#nullable enable
internal record AuthenticationResponse(string Token);
