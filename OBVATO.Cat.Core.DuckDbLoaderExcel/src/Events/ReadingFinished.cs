/*
 * Event with no data, published only to signal that reading has ended.
 */
namespace OBVATO.Cat.Core.DuckDbLoaderExcel.Events;

public record ReadingFinished();
