/*
 * Entity Framework Core context over the workshop's local SQLite database. It declares one set per
 * table and the relationships that conventions alone would not settle. Callers such as the report
 * classes create it with the parameterless constructor, so OnConfiguring points it at a file under
 * the user's application data folder. Initialize builds the schema and, when no staff exist yet,
 * adds five sample accounts.
 */
using Microsoft.EntityFrameworkCore;
using NorveVo.Core.Models;

namespace NorveVo.Core.Data;

public class WorkshopDbContext : DbContext
{
    public DbSet<CompanySettings> CompanySettings => Set<CompanySettings>();
    public DbSet<Staff> Staff => Set<Staff>();
    public DbSet<Customer> Customers => Set<Customer>();
    public DbSet<Vehicle> Vehicles => Set<Vehicle>();
    public DbSet<ServiceRecord> ServiceRecords => Set<ServiceRecord>();
    public DbSet<WorkOrder> WorkOrders => Set<WorkOrder>();
    public DbSet<WorkOrderItem> WorkOrderItems => Set<WorkOrderItem>();
    public DbSet<WorkOrderStatusHistory> WorkOrderStatusHistory => Set<WorkOrderStatusHistory>();
    public DbSet<Invoice> Invoices => Set<Invoice>();
    public DbSet<InvoiceItem> InvoiceItems => Set<InvoiceItem>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<InventoryPart> InventoryParts => Set<InventoryPart>();
    public DbSet<StockTransaction> StockTransactions => Set<StockTransaction>();
    public DbSet<VehicleIntake> VehicleIntakes => Set<VehicleIntake>();
    public DbSet<VehicleIntakePhoto> VehicleIntakePhotos => Set<VehicleIntakePhoto>();
    public DbSet<CustomerNotification> CustomerNotifications => Set<CustomerNotification>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options set before this call are kept, so the local file is used only when nothing else
        // was configured.
        if (optionsBuilder.IsConfigured)
        {
            return;
        }

        // Same file as TenantStorageSyncService.DatabasePath (the file the S3 sync uploads and downloads)
        var baseDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NorveVo");
        // SQLite creates a missing database file but not a missing folder, so the folder must
        // exist before the connection opens; the call does nothing when the folder already exists.
        Directory.CreateDirectory(baseDir);
        optionsBuilder.UseSqlite($"Data Source={Path.Combine(baseDir, "WorkshopDatabase.db")}");
    }

    /// <summary>
    /// Applies to every decimal property in the model, so prices, rates and totals are written as
    /// double and converted back to decimal on read.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // SQLite cannot sum, compare or order decimals: store money as REAL
        configurationBuilder.Properties<decimal>().HaveConversion<double>();
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // The foreign key sits on Invoice, so EF Core gives WorkOrderId a unique index, and a
        // second invoice for the same work order fails on save.
        modelBuilder.Entity<Invoice>()
            .HasOne(i => i.WorkOrder)
            .WithOne(w => w.Invoice)
            .HasForeignKey<Invoice>(i => i.WorkOrderId);

        modelBuilder.Entity<WorkOrder>()
            .HasOne(w => w.AssignedTechnician)
            .WithMany(s => s.AssignedWorkOrders)
            .HasForeignKey(w => w.AssignedTechnicianId);

        // Rows the windows delete keep the notifications and check-ins that point at them
        modelBuilder.Entity<CustomerNotification>()
            .HasOne(n => n.WorkOrder)
            .WithMany()
            .HasForeignKey(n => n.WorkOrderId)
            .OnDelete(DeleteBehavior.SetNull);

        modelBuilder.Entity<VehicleIntake>()
            .HasOne(i => i.Vehicle)
            .WithMany()
            .HasForeignKey(i => i.VehicleId)
            .OnDelete(DeleteBehavior.SetNull);

        // A second part with the same PartNumber, including two empty ones, makes SaveChanges
        // throw.
        modelBuilder.Entity<InventoryPart>()
            .HasIndex(p => p.PartNumber)
            .IsUnique();
    }

    /// <summary>
    /// Creates the schema; on an empty database seeds the sample staff and returns true.
    /// </summary>
    public bool Initialize()
    {
        // EnsureCreated builds tables only when the database has none, so an existing file keeps
        // its old schema after the model changes.
        Database.EnsureCreated();

        // Seeding depends only on the staff table being empty, so it runs on first start and again
        // if every staff row is later removed.
        if (Staff.Any())
        {
            return false;
        }

        var hireDate = DateTime.Today;
        // The owner and manager get an hourly rate of 0, and none of the five gets a password hash
        // or PIN.
        Staff.AddRange(
            NewStaff("STF-001", "John", "Doe", "john.doe", StaffRole.Owner, 0m, hireDate),
            NewStaff("STF-002", "Jane", "Doe", "jane.doe", StaffRole.Manager, 0m, hireDate),
            NewStaff("STF-003", "Alex", "Smith", "alex.smith", StaffRole.SeniorTechnician, 45m, hireDate),
            NewStaff("STF-004", "Sam", "Lee", "sam.lee", StaffRole.Technician, 35m, hireDate),
            NewStaff("STF-005", "Maria", "Garcia", "maria.garcia", StaffRole.ServiceAdvisor, 25m, hireDate));
        // SaveChanges assigns the StaffId values, and true tells the caller the sample data was
        // just added.
        SaveChanges();
        return true;
    }

    /// <summary>
    /// Each account is active and may log in, while its email, phone, password hash and PIN stay
    /// null.
    /// </summary>
    private static Staff NewStaff(string number, string firstName, string lastName, string username, StaffRole role, decimal hourlyRate, DateTime hireDate)
    {
        return new Staff
        {
            StaffNumber = number,
            FirstName = firstName,
            LastName = lastName,
            Username = username,
            Role = role,
            HourlyRate = hourlyRate,
            HireDate = hireDate,
            IsActive = true,
            CanLogin = true
        };
    }
}
