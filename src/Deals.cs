/*
 * Describes one followed deal as a flat record: codes, bot and type, risk and rounding settings,
 * one entry price, a stop and four profit levels. Each price level has a paired int _ch field, and
 * the entry and profit levels also have a nullable date, which is null when no date is recorded.
 * The remaining fields hold the deal's own state: sizes, my_enter, the entered and plan flags,
 * money and pl.
 */
using System.ComponentModel.DataAnnotations;
using System;
using System.Data.SqlTypes;

public class Deals
{
    public int id { get; set; }
    public string code { get; set; }
    public string bot { get; set; }
    public string codeTS { get; set; }
    public string type { get; set; }
    public double risk { get; set; }
    public int precision { get; set; }
    public double round { get; set; }
    public double min_lot { get; set; }
    public int lot_prec { get; set; }
    public double enter1 { get; set; }
    public int enter1_ch { get; set; }
    public DateTime? enter1_date { get; set; }
    public double stop { get; set; }
    public int stop_ch { get; set; }
    public double profit1 { get; set; }
    public int profit1_ch { get; set; }
    public DateTime? profit1_date { get; set; }
    public double profit2 { get; set; }
    public int profit2_ch { get; set; }
    public DateTime? profit2_date { get; set; }
    public double profit3 { get; set; }
    public int profit3_ch { get; set; }
    public DateTime? profit3_date { get; set; }
    public double profit4 { get; set; }
    public int profit4_ch { get; set; }
    public DateTime? profit4_date { get; set; }
    /// <summary>
    /// size is an int, while start_size and current_size are doubles, so only the latter two can
    /// hold fractional amounts.
    /// </summary>
    public int size { get; set; }
    public double my_enter { get; set; }
    public double start_size { get; set; }
    public double current_size { get; set; }
    public bool entered { get; set; }
    public bool plan { get; set; }
    public double money { get; set; }
    public double pl { get; set; }
}
