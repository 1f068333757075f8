/// <summary>
/// Names a robot and records its code and exchange as strings.
/// </summary>
public class Robots
{
    public string name { get; set; }
    public string code { get; set; }
    public string exchange { get; set; }
}
