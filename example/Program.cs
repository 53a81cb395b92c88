/*
 * Example: runs the whole chain (DataProcesser.C0) on one profile read from a text file with one
 * line per 15 m bin holding two integer photon counts, channel A and channel B.
 */
using System;
using System.IO;
using System.Linq;
using DSP;

class Program
{
    static int Main(string[] args)
    {
        // Exactly one argument, the profile path, is required; otherwise the program prints usage
        // and returns exit code 1.
        if (args.Length != 1)
        {
            Console.WriteLine("usage: dotnet run --project example -- profile.txt");
            return 1;
        }
        // Blank lines are skipped. A null separator array splits on any whitespace, and int.Parse
        // throws on a token that is not an integer.
        int[][] rows = File.ReadAllLines(args[0])
            .Where(line => line.Trim().Length > 0)
            .Select(line => line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray())
            .ToArray();
        // Only the first two columns are read; a row with fewer than two numbers throws
        // IndexOutOfRangeException.
        int[] chA = rows.Select(r => r[0]).ToArray();
        int[] chB = rows.Select(r => r[1]).ToArray();

        // Neutral tables: overlap 1 and afterpulse 0, one entry per 15 m out to 30000 m.
        int tableLength = 30000 / 15;
        var param = new AlgrithmParams
        {
            OverlapA = Enumerable.Repeat(1f, tableLength).ToArray(),
            OverlapB = Enumerable.Repeat(1f, tableLength).ToArray(),
            AfterPulseA = new float[tableLength],
            AfterPulseB = new float[tableLength],
            CNRHoldline = 0.5f,
            CNRHoldline1 = 0.5f,
            ChannelRatio = 1f,
            CLholdline = 0.5f,
            PBLholdline = -0.5f,
            S1 = 50f,
            Theta1 = 0.3f,
            Theta2 = 0.05f,
            A = 100f,
            B = 1f,
            Dec_factor = 3
        };

        // Sized to the number of bins read, without diagnostic arrays.
        var result = ProcessResult.Create(chA.Length);
        // The resolution of 15 m must match the file's bin spacing, since the tables are indexed
        // by range at 15 m per entry.
        DataProcesser.C0(ExtMethod.Fernald, PMMethod.ParamEstimation, chA, chB,
            resolution: 15, freqNo: 1000, laserEnergy: 1, altitude: 0, anglePitch: 90,
            temperature: 20, pressure: 1013, humidity: 50, param, ref result);

        Console.WriteLine($"rMax: {result.rMax} m");
        Console.WriteLine($"HorVisibility: {result.HorVisibility}");
        Console.WriteLine($"PBL: {string.Join(", ", result.PBL)} m");
        Console.WriteLine($"Cloudbase: {string.Join(", ", result.Cloudbase)} m");
        Console.WriteLine($"AOD: {result.AOD}");
        Console.WriteLine("range (m)  ExtAerosol (1/km)  Visibility (km)");
        // Every 100th bin from index 19. Bin i lies at (i + 1)·15 m, so the rows show 300 m, 1800
        // m, 3300 m and so on.
        for (int i = 19; i < chA.Length; i += 100)
            Console.WriteLine($"{(i + 1) * 15,9}  {result.ExtAerosol[i],17:G4}  {result.Visibility[i],15:G4}");
        return 0;
    }
}
