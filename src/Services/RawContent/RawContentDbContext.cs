using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;

namespace IxlaVo.AspNetCore.Services.RawContent
{
    public class RawContentDbContext : DbContext
    {
        public RawContentDbContext(DbContextOptions<RawContentDbContext> options)
            : base(options)
        {
            // Runs on every construction; it only creates a missing database and never alters an
            // existing schema.
            this.Database.EnsureCreated();
            // The indexes are made once the model is built and the tables exist.
            try
            {
                // Any failure here is swallowed, including an index that already exists. MySQL
                // scopes index names per table, so both can share ftsearch_idx.
                Database.ExecuteSqlRaw("CREATE FULLTEXT INDEX ftsearch_idx ON RawContents(Description);");
                Database.ExecuteSqlRaw("CREATE FULLTEXT INDEX ftsearch_idx ON PageContents(Html);");
            }
            catch { }
        }

        public DbSet<RawContent> RawContents { get; set; }
        public DbSet<PageContent> PageContents { get; set; }
    }
}
