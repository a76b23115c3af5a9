// Stand-in for the maker's framework (Telvenor.Data) and for SQL Server: an EF Core DbContext on
// SQLite. Every command path runs its text through TSqlMapper, which maps the T-SQL forms that the
// library sends to SQLite.
using Microsoft.EntityFrameworkCore;

namespace Telvenor.Data;

public class TSqlContext : DbContext
{
    public TSqlContext(DbContextOptions options) : base(options) { }
}
