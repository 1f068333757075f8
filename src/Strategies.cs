/// <summary>
/// Holds a strategy's numeric id with its name, code and broker strings.
/// </summary>
public class Strategies
{
    public int id { get; set; }
    public string name { get; set; }
    public string code { get; set; }
    public string broker { get; set; }
}
