namespace NorveVo.Core.Models;

/// <summary>
/// Eight staff roles coded 0–7, fixed explicitly so each name keeps its number.
/// </summary>
public enum StaffRole
{
    Owner = 0,
    Manager = 1,
    Technician = 2,
    SeniorTechnician = 3,
    ServiceAdvisor = 4,
    PartClerk = 5,
    Receptionist = 6,
    Staff = 7
}
