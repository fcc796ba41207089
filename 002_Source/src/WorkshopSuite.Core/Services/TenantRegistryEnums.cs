/*
 * None of these enums sets values, so each first member (Unknown, Active, Trial, Local) is its
 * default.
 */
namespace WorkshopSuite.Services;

public enum TenantRegistryError
{
    Unknown,
    InvalidCode,
    AuthenticationFailed
}

public enum TenantStatus
{
    Active,
    Suspended
}

public enum BillingStatus
{
    Trial,
    Active
}

public enum StorageMode
{
    Local,
    CloudS3,
    S3
}
