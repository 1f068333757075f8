/*
 * Holds one terminal position row: code and type strings, price, size and pl doubles, and a check
 * flag.
 */
using System.Windows.Forms;

public class QuikPositions
{
    public string code { get; set; }
    public string type { get; set; }
    public double price { get; set; }
    public double size { get; set; }
    public double pl { get; set; }

    public bool check { get; set; }

}
