using OBVATO.Cat.Core.Exceptions;

namespace OBVATO.Cat.Core.Providers.Exceptions
{
    /// <summary>
    /// Raised when a required key exists but its value is null or empty.
    /// </summary>
    public class MissingValueException : CatException
    {
        string rc;
        public MissingValueException(string key)
        {
            rc = key;
        }


        public string Key { get { return rc; } }

        public override string Message
        {
            get
            {
                // Quotes the key so leading or trailing spaces in it stay visible.
                return "Obligatory value is null  or empty in '" + Key + "'.";
            }
        }
    }
}
