/// <summary>
/// Pairs an integer count with an integer price.
/// </summary>
public class Tokens
{
    public int count { get; set; }
    public int price { get; set; }
}
