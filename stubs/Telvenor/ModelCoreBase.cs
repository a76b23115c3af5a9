// Stand-in for the maker's framework (Telvenor.Data, Telvenor.EnumLibrary): the base of the
// entities, and the state a row is saved with.
namespace Telvenor.Data
{
    public class ModelCoreBase
    {
        public virtual long Id { get; set; }
    }
}

namespace Telvenor.EnumLibrary
{
    public enum TokenActionStatus { New }
}
