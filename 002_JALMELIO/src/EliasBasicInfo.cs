/*
 * Basic tempo, time signature and bar data; sequential layout keeps the fields in their declared
 * order for native marshalling.
 */
using System.Runtime.InteropServices;

[StructLayout(LayoutKind.Sequential)]
public struct EliasBasicInfo
{
    public double initial_bpm;
    public ushort initial_timesig_numerator;
    public ushort initial_timesig_denominator;
    public ushort bars;
}
