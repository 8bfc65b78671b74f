// Locates one address with both parts:
// Locate.exe [--closest] HOUSE ROAD TYPE SUBURB POSTCODE [PROJECTION]
using System;
using SeldaLin;
using SOLVOFEN;

static class Program
{
    static void Main(string[] args)
    {
        int first = 0;
        // --closest is recognised only as the first argument. It switches off HighAccuracy and
        // shifts the five address arguments one place right.
        if (args[0] == "--closest")
        {
            LPIAddressing.HighAccuracy = false;
            first = 1;
        }
        // An argument after the postcode replaces the projection. It must be URL-encoded, because
        // Locate appends it as it is.
        if (args.Length > first + 5)
            LPIAddressing.CRSProjection = args[first + 5];

        bool found = LPIAddressing.Locate(args[first], args[first + 1], args[first + 2], args[first + 3], args[first + 4]);
        // After a failed lookup, the printed coordinates are whatever the static fields held, 0
        // and 0 in a fresh process.
        Console.WriteLine("SOLVOFEN: " + found + " " + LPIAddressing.Latitude + " " + LPIAddressing.Longitude);

        object located = new LPIAddressLocator().LocateAddress(args[first], args[first + 1], args[first + 2], args[first + 3], args[first + 4], LPIAddressing.CRSProjection);
        Console.WriteLine("SeldaLin: " + (located is string[] point ? point[0] + " " + point[1] : located));
    }
}
