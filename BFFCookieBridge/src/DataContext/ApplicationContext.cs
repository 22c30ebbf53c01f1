/*
 * Entity Framework Core context that stores ClientApiCredential rows in the ClientApiCredential
 * table of the CookieBridge schema, keyed by a typed ClientKeyApiId kept in a column named Id.
 */
using BFFCookieBridge.Entities;
using Microsoft.EntityFrameworkCore;

namespace BFFCookieBridge.DataContext
{

    public class ApplicationContext(DbContextOptions<ApplicationContext> options) : DbContext(options)
    {
        public DbSet<ClientApiCredential> ClientKeyApi { get; set; }
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.HasDefaultSchema("CookieBridge"); // Set default schema for all entities

            modelBuilder.Entity<ClientApiCredential>(entity =>
            {
                entity.ToTable("ClientApiCredential");

                // The typed id is stored in a column named Id and is generated when a row is
                // added.
                entity.Property(e => e.ClientKeyApiId)
                    .HasColumnName("Id")
                    .ValueGeneratedOnAdd();

                // The primary key is the typed id, which the database sees only through the
                // conversion configured below.
                entity.HasKey(a => a.ClientKeyApiId);

                entity.Property(a => a.ClientKeyApiId)
                  .HasConversion(
                      id => id.Value,                      // Convert typed ID to GUID for DB
                      value => new ClientKeyApiId(value)); // Convert GUID back to typed ID
            });

            // The base call comes after the custom mapping, so the base model building runs last.
            base.OnModelCreating(modelBuilder);
        }
    }
}
