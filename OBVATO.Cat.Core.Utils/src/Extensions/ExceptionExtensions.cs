/*
 * Lazily walks an exception chain, yielding the given exception first and then each InnerException
 * until one is null.
 */
namespace OBVATO.Cat.Core.Utils.Extensions;

public static class ExceptionExtensions
{
	public static IEnumerable<Exception> GetInnerExceptions(this Exception ex)
	{
		ArgumentNullException.ThrowIfNull(ex, nameof(ex));

		Exception? innerException = ex;

		do
		{
			yield return innerException;
			innerException = innerException.InnerException;
		}
		while (innerException != null);
	}
}
