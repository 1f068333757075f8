/// <summary>
/// Holds one position record: id, code and type strings, a decimal size, entry, stop and four
/// take-profit prices tp1 to tp4, and a check flag.
/// </summary>
public class BinancePositions
{
    public string id { get; set; }
    public string code { get; set; }
    public string type { get; set; }
    public decimal size { get; set; }
    public decimal enter { get; set; }
    public decimal stop { get; set; }
    public decimal tp1 { get; set; }
    public decimal tp2 { get; set; }
    public decimal tp3 { get; set; }
    public decimal tp4 { get; set; }

    public bool check { get; set; }
}
