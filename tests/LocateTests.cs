/*
 * Runs LPIAddressing.Locate and LPIAddressLocator.LocateAddress against the local AddressLocation
 * server, whose answers come from its addresses.csv table. The static constructor starts that
 * server once on a free port and makes it the default web proxy, so the absolute service URL of
 * each request reaches it. Boxes closes and records every message box a call opens, letting tests
 * assert the exact dialogs. Dispose restores LPIAddressing's static settings after each test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using SeldaLin;
using SOLVOFEN;
using Xunit;

// LPIAddressing's settings and the web proxy are static, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class LocateTests : IDisposable
{
    static LocateTests()
    {
        // Binding port 0 lets the system pick a free port, which is then released for the server
        // to take.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        AddressLocation.Program.Start(port);
        // Locate sets no proxy of its own, so its requests go through this one.
        WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
    }

    public void Dispose()
    {
        // xUnit disposes each test's instance, so settings changed by one test do not reach the
        // next.
        LPIAddressing.HighAccuracy = true;
        LPIAddressing.CRSProjection = "EPSG%3A4326";
    }

    // Runs the call while a timer, ticking inside each modal message box, closes it; returns the
    // boxes as "title: message".
    static List<string> Boxes(Action call)
    {
        var boxes = new List<string>();
        // A Windows Forms timer ticks through the message loop that each modal box runs. It can
        // therefore close the box on the same thread while Locate is blocked inside it.
        var timer = new Timer { Interval = 100 };
        timer.Tick += (sender, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().ToList())
            {
                // The title is the form's Text. The message is read by reflection from the form's
                // non-public msgbox_text field.
                boxes.Add(box.Text + ": " + box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(box));
                box.Close();
            }
        };
        timer.Start();
        try { call(); } finally { timer.Dispose(); }
        return boxes;
    }

    [Fact]
    public void LocateFindsTheExactAddress()
    {
        bool found = false;
        Assert.Empty(Boxes(() => found = LPIAddressing.Locate("12", "GEORGE", "STREET", "SYDNEY", "2000")));
        Assert.True(found);
        // Decimal literals are needed because Latitude is a boxed decimal and the comparison goes
        // through Equals.
        Assert.Equal(-33.8602m, LPIAddressing.Latitude);
        Assert.Equal(151.2079m, LPIAddressing.Longitude);
    }

    [Fact]
    public void LocateTakesTheClosestHouseWhenHighAccuracyIsOff()
    {
        LPIAddressing.HighAccuracy = false;
        bool found = false;
        // House 19 is absent, so the server returns the nearest row and the information box is the
        // only dialog.
        Assert.Equal(new[] { "Closest Address Matched: Closest house number found" },
            Boxes(() => found = LPIAddressing.Locate("19", "GEORGE", "STREET", "SYDNEY", "2000")));
        Assert.True(found);
        Assert.Equal(-33.8611m, LPIAddressing.Latitude);
        Assert.Equal(151.2081m, LPIAddressing.Longitude);
    }

    [Fact]
    public void LocateAsksForTheProjectionSet()
    {
        LPIAddressing.CRSProjection = "EPSG%3A3857";
        bool found = false;
        Assert.Empty(Boxes(() => found = LPIAddressing.Locate("10", "GEORGE", "STREET", "PARRAMATTA", "2150")));
        Assert.True(found);
        // The server decodes %3A3857 to EPSG:3857 and answers in metres. Each value is unboxed to
        // decimal before the double cast and compared to two decimal places.
        Assert.Equal(-4004202.39, (double)(decimal)LPIAddressing.Latitude, 2);
        Assert.Equal(16809621.60, (double)(decimal)LPIAddressing.Longitude, 2);
    }

    /// <summary>
    /// Each row fails at a different check. PITT gives the server's errMsg, house 14 only a closest
    /// match, and postcode 2999 lacks "Input parameters matched". Empty suburb and postcode let
    /// house 10 match two rows, so numRecs is 2 and no box appears.
    /// </summary>
    [Theory]
    [InlineData("12", "PITT", "STREET", "SYDNEY", "2000", "Addressing Error: No road found for the given address")]
    [InlineData("14", "GEORGE", "STREET", "SYDNEY", "2000", "Addressing Error: Accurate Address not found")]
    [InlineData("12", "GEORGE", "STREET", "SYDNEY", "2999", "Addressing Error: Invalid Search Parameters")]
    [InlineData("10", "GEORGE", "STREET", "", "", null)] // one house in two suburbs: two records
    public void LocateFailsWithItsMessage(string house, string road, string type, string suburb, string postCode, string box)
    {
        // Starting at true makes the false assertion depend on Locate's result.
        bool found = true;
        var boxes = Boxes(() => found = LPIAddressing.Locate(house, road, type, suburb, postCode));
        Assert.False(found);
        Assert.Equal(box == null ? new string[0] : new[] { box }, boxes);
    }

    [Fact]
    public void AServerErrorIsReportedNotThrown() // the stand-in answers 500 to a house number with a letter
    {
        bool found = true;
        // 12A makes the server fail on the house number and answer 500. GetResponse throws, the
        // caught response is checked, and the server-error box appears instead of an exception.
        Assert.Equal(new[] { "Addressing Error: Addressing Server Error" },
            Boxes(() => found = LPIAddressing.Locate("12A", "GEORGE", "STREET", "SYDNEY", "2000")));
        Assert.False(found);
        // LocateAddress reports the same server failure as true rather than as a coordinate array.
        Assert.Equal(true, new LPIAddressLocator().LocateAddress("12A", "GEORGE", "STREET", "SYDNEY", "2000"));
    }

    [Fact]
    public void LocateAddressReturnsLatitudeThenLongitude()
    {
        Assert.Equal(new[] { "-32.9283", "151.7769" }, (string[])new LPIAddressLocator().LocateAddress("5", "HUNTER", "STREET", "NEWCASTLE", "2300"));
    }

    [Theory]
    [InlineData("14", "GEORGE")] // closest house number only
    [InlineData("12", "PITT")] // no road
    public void LocateAddressIsFalseWithoutAnExactMatch(string house, string road)
    {
        // LocateAddress accepts neither a closest-house reply nor a missing road.
        Assert.Equal(false, new LPIAddressLocator().LocateAddress(house, road, "STREET", "SYDNEY", "2000"));
    }
}
