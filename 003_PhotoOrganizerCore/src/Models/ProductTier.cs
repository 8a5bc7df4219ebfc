/*
 * Names the product tiers with explicit values 0 to 4, with Trial last at 4.
 */
namespace PhotoOrganizer.Core.Models;

public enum ProductTier
{
    Free = 0,
    Pro = 1,
    Expert = 2,
    Business = 3,
    Trial = 4,
}
