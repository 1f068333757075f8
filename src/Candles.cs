/*
 * Holds one price bar: its time and its high, low, open and close values as doubles.
 */
using System;

public class Candles
{
    public DateTime time { get; set; }
    public double high { get; set; }
    public double low { get; set; }
    public double open { get; set; }
    public double close { get; set; }

}
