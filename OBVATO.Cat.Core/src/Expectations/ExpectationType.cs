/*
 * Lists the kinds of test expectation. The Description attribute on each member holds its display
 * text, which is kept separate from the member name; for example, SetRowCount shows as "Set
 * Rowcount".
 */
using System.ComponentModel;

namespace OBVATO.Cat.Core.Expectations
{
    public enum ExpectationType
    {
        [Description("Set is Empty")]
        SetIsEmpty,

        [Description("Set is not Empty")]
        SetIsNotEmpty,

        [Description("Set Rowcount")]
        SetRowCount,

        [Description("Sets Match")]
        SetsMatch,

        [Description("First Contains Second")]
        FirstContainsSecond,

        [Description("Second Contains First")]
        SecondContainsFirst
    }
}
