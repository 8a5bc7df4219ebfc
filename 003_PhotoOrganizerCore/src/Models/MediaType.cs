/*
 * Marks a file as photo or video. Values are implicit, so Photo is 0 and Video is 1, and
 * reordering the members would change the stored numbers.
 */
namespace PhotoOrganizer.Core.Models;

public enum MediaType
{
    Photo,
    Video
}
