using System.IO;
using Microsoft.EntityFrameworkCore;
using ResonanceCloudBridge.Entities;

namespace ResonanceCloudBridge
{
    /// <summary>
    /// The local store, a SQLite file. Every caller opens its own short-lived context.
    /// </summary>
    public class ResonanceContext : DbContext
    {
        /// <summary>
        /// The SQLite file; tests point it at a temporary file before the first context opens.
        /// </summary>
        public static string DatabasePath { get; set; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ResonanceCloudBridge", "ResonanceCloudBridge.db");

        public DbSet<Devices> Devices { get; set; } = null!;
        public DbSet<Patients> Patients { get; set; } = null!;
        public DbSet<Exams> Exams { get; set; } = null!;
        public DbSet<ExamsData> ExamsData { get; set; } = null!;
        public DbSet<CloudTransferLog> CloudTransferLog { get; set; } = null!;

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(DatabasePath))!);
            optionsBuilder.UseSqlite($"Data Source={DatabasePath}");
        }

        /// <summary>
        /// Deleting a patient deletes its exams and their pictures in the database, so rows that
        /// are not loaded go too. Removing a transfer log row sets its exams' and pictures'
        /// TransferIdKey back to null, so they are uploaded again.
        /// </summary>
        protected override void OnModelCreating(ModelBuilder modelBuilder)
        {
            modelBuilder.Entity<Devices>().HasKey(d => d.Guid);

            modelBuilder.Entity<Patients>().HasKey(p => p.Guid);
            modelBuilder.Entity<Patients>()
                .HasOne(p => p.Device).WithMany(d => d.Patients).HasForeignKey(p => p.DeviceId);

            modelBuilder.Entity<CloudTransferLog>().HasKey(t => t.TransferIdKey);

            modelBuilder.Entity<Exams>().HasKey(e => e.Guid);
            modelBuilder.Entity<Exams>()
                .HasOne(e => e.Patient).WithMany(p => p.Exams).HasForeignKey(e => e.PatientId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<Exams>()
                .HasOne(e => e.CloudTransferLog).WithMany(t => t.Exams).HasForeignKey(e => e.TransferIdKey)
                .IsRequired(false).OnDelete(DeleteBehavior.SetNull);

            modelBuilder.Entity<ExamsData>().HasKey(d => d.Guid);
            modelBuilder.Entity<ExamsData>()
                .HasOne(d => d.Exam).WithMany(e => e.ExamsData).HasForeignKey(d => d.ExamId)
                .OnDelete(DeleteBehavior.Cascade);
            modelBuilder.Entity<ExamsData>()
                .HasOne(d => d.CloudTransferLog).WithMany(t => t.ExamData).HasForeignKey(d => d.TransferIdKey)
                .IsRequired(false).OnDelete(DeleteBehavior.SetNull);
        }
    }
}
