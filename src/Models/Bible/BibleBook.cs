namespace MelviNex.Models.Bible;

public enum BibleTestament { Ancien, Nouveau }

public enum BookCategory { Pentateuque, Historiques, Sagesse, Prophetes, Evangiles, Actes, Epitres, Apocalypse }

/// <summary>
/// A book as the server lists it; its Id is the server's, never generated here.
/// </summary>
public class BibleBook
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string NameFr { get; set; } = string.Empty;
    public string Abbreviation { get; set; } = string.Empty;
    public BibleTestament Testament { get; set; }
    public BookCategory Category { get; set; }
    public int OrderIndex { get; set; }
    public string? Color { get; set; }
    public string? Description { get; set; }
    public string? CoverUrl { get; set; }
}
