/*
 * Entity Framework Core context that exposes stored Image rows through Images.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Internal;

namespace IxlaVo.AspNetCore.Services.Gallery
{
    public class GalleryDbContext : DbContext
    {
        public GalleryDbContext(DbContextOptions<GalleryDbContext> options)
            : base(options)
        {
            // Runs on every construction, but only creates the database and its tables when they
            // are missing.
            this.Database.EnsureCreated();
        }

        public DbSet<Image> Images { get; set; }
    }
}
