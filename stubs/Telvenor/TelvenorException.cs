// Stand-in for the maker's framework (Telvenor.Exceptions).
namespace Telvenor.Exceptions;

public class TelvenorException : Exception
{
    public TelvenorException(string message) : base(message) { }
}
