/*
 * Item kinds coded 0–2; explicit numbers keep values stable across any reordering.
 */
namespace NorveVo.Core.Models;

public enum ItemType
{
    Part = 0,
    Labor = 1,
    Service = 2
}
