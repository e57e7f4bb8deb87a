/*
 * A saint's name and day number, as GetSaintsAsync lists them for a month.
 */
namespace MelviNex.Models.Community;

public class SaintDto
{
    public string Name { get; set; } = string.Empty;
    public int Day { get; set; }
}
