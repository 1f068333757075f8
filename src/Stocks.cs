/// <summary>
/// Describes one instrument entry: id, code, codeTS and type, a check flag, an lvg value and a
/// lot_prec integer.
/// </summary>
public class Stocks
{
    public int id { get; set; }
    public string code { get; set; }
    public string codeTS { get; set; }
    public string type { get; set; }
    public bool check { get; set; }
    public double lvg { get; set; }
    public int lot_prec { get; set; }
}
