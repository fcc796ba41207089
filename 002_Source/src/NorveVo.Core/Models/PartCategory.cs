namespace NorveVo.Core.Models;

/// <summary>
/// Ten part categories coded 0–9, each value pinned explicitly, with Other last at 9.
/// </summary>
public enum PartCategory
{
    OilAndFluids = 0,
    Filters = 1,
    Brakes = 2,
    Suspension = 3,
    Electrical = 4,
    Engine = 5,
    Transmission = 6,
    Tires = 7,
    BodyParts = 8,
    Other = 9
}
