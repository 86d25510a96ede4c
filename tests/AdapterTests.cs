/*
 * Drives two adapters through a Host built from SQL configuration rows, an adapter type name, an
 * instance name and a connection string of settings. Each test calls Initialize on host.Adapter,
 * then either checks that it throws or queues CSV frames at 10 frames per second from Start.
 * Results are read back from host.Published through Values, keyed by frame index, or from host.Run
 * command text. The Islanding tests share one scripted scenario of four PMUs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Example;
using Xunit;

// The host points the one "systemSettings" connection at its own database
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class AdapterTests
{
    /// <summary>
    /// Start is fixed and UTC so Values can turn a timestamp back into a frame index: frame 25 is
    /// stamped Start + 2.5 s, and 2.5 × 10 rounds back to 25.
    /// </summary>
    private static readonly DateTime Start = new(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    // Frames at 10 per second: a header, then one row a frame from Start on
    private static IEnumerable<string> Frames(string header, int count, Func<int, string> row) =>
        Enumerable.Range(0, count).Select(i => FormattableString.Invariant($"{Start.AddSeconds(i / 10.0):o},{row(i)}")).Prepend("Timestamp," + header);

    // Published values of one point tag, by frame index
    private static Dictionary<int, double> Values(Host host, string tag) =>
        host.Published.Where(m => m.Key.ToString() == tag).ToDictionary(m => (int)Math.Round(((DateTime)m.Timestamp - Start).TotalSeconds * 10), m => m.Value);

    #region [ RENLAVIOLogicAdapter ]

    /// <summary>
    /// The five ALOG rows are the outputs named in outputMeasurements, in the order S, F1, F1E, V1,
    /// V1E.
    /// </summary>
    private const string RenlavioConfig =
        "INSERT INTO Measurement(PointTag, SignalType) VALUES ('FQ', 'FREQ'), ('VM', 'VPHM'), ('S', 'ALOG'), ('F1', 'ALOG'), ('F1E', 'ALOG'), ('V1', 'ALOG'), ('V1E', 'ALOG');";

    /// <summary>
    /// One frequency and one voltage threshold: a status output plus an alarm and an event for each
    /// threshold gives five outputs. The frequency delay of 1 s is 10 frames at this rate.
    /// </summary>
    private const string RenlavioSettings =
        "inputMeasurementKeys={FQ;VM}; outputMeasurements={S;F1;F1E;V1;V1E}; framesPerSecond=10; " +
        "FrequencyThresholds={t1={min=49.8; max=50.2; delay=1}}; VoltageThresholds={t1={min=187000; max=253000; delay=30}}";

    /// <summary>
    /// Initialize is not called here, so tests can assert on what it throws.
    /// </summary>
    private static Host Renlavio(string connectionString) =>
        new(RenlavioConfig, "IslandingDetection.RENLAVIOLogicAdapter", "R1", connectionString, _ => { });

    [Fact]
    public void Renlavio_Initialize_ParsesThresholdsAndRejectsTooFewOutputsOrInputs()
    {
        // The written delay=2 shows up in Status as Delay=00:00:02, so delays are read as seconds.
        using (Host host = Renlavio(RenlavioSettings.Replace("delay=1", "delay=2")))
        {
            host.Adapter.Initialize();
            Assert.Contains("min=49.8; max=50.2; Delay=00:00:02;", host.Run("Status"));
            Assert.Contains("min=187000; max=253000; Delay=00:00:30;", host.Run("Status"));
        }

        // The default thresholds (three for frequency, two for voltage) need 11 outputs
        foreach (string settings in new[] { "inputMeasurementKeys={FQ;VM}; outputMeasurements={S;F1;F1E;V1;V1E}", RenlavioSettings.Replace("{FQ;VM}", "{FQ}"), RenlavioSettings.Replace("; delay=1", "") })
        {
            using Host host = Renlavio(settings);
            // The three cases are: no thresholds with only five outputs, only the FQ input, and a
            // frequency threshold with no delay.
            Assert.Throws<ArgumentException>(() => host.Adapter.Initialize());
        }
    }

    [Fact]
    public void Renlavio_Frames_RaiseAlarmAfterDelayAndEmitEventOnEachChange()
    {
        using Host host = Renlavio(RenlavioSettings);
        host.Adapter.Initialize();
        // Frames 10 to 29 carry 50.5 Hz, above the 50.2 maximum; the voltage stays at 230000
        // throughout.
        host.QueueFrames(Frames("FQ,VM", 40, i => i is >= 10 and < 30 ? "50.5,230000" : "50,230000"));

        Dictionary<int, double> alarm = Values(host, "F1");
        // The alarm first shows at frame 20, which is 10 + 1 s × 10 frames. It clears at frame 30,
        // the first frame back at 50 Hz.
        Assert.Equal(Enumerable.Range(20, 10), alarm.Where(kvp => kvp.Value == 1).Select(kvp => kvp.Key));
        // F1 is published on every one of the 40 frames, while F1E below appears only where the
        // alarm changes.
        Assert.Equal(40, alarm.Count);
        Assert.Equal(new Dictionary<int, double> { [20] = 1, [30] = 0 }, Values(host, "F1E"));
        // 230000 lies inside the 187000 to 253000 band, so the voltage alarm never rises.
        Assert.DoesNotContain(1.0, Values(host, "V1").Values);
    }

    [Fact]
    public void Renlavio_Status_IgnoresOneUnreasonableFrameAndFollowsThreeInARow()
    {
        using Host host = Renlavio(RenlavioSettings);
        host.Adapter.Initialize();
        // VM is 0 alone at frame 5 and three times in a row at frames 10 to 12.
        host.QueueFrames(Frames("FQ,VM", 20, i => i is 5 or (>= 10 and < 13) ? "50,0" : "50,230000"));

        // Status drops at frame 12, the third bad frame in a row, and returns at 15, the third
        // good frame after it. The lone bad frame 5 changes nothing.
        Assert.Equal([12, 13, 14], Values(host, "S").Where(kvp => kvp.Value == 0).Select(kvp => kvp.Key));
    }

    #endregion

    #region [ IslandingDetection ]

    // Four PMUs and a frequency whose row has no device
    private const string IslandingConfig = """
        INSERT INTO Device(Acronym) VALUES ('PMU1'), ('PMU2'), ('PMU3'), ('PMU4');
        INSERT INTO Measurement(DeviceID, PointTag, SignalType) VALUES
          (1, 'PMU1-FQ', 'FREQ'), (1, 'PMU1-PA', 'DPHA'), (2, 'PMU2-FQ', 'FREQ'), (2, 'PMU2-PA', 'DPHA'),
          (3, 'PMU3-FQ', 'FREQ'), (3, 'PMU3-PA', 'DPHA'), (4, 'PMU4-FQ', 'FREQ'), (4, 'PMU4-PA', 'DPHA'),
          (4, 'PMU4-QF', 'FLAG'), (NULL, 'X-FQ', 'FREQ');
        """;

    /// <summary>
    /// The columns follow the Measurement rows; X-FQ is an input but never gets a column.
    /// </summary>
    private const string IslandingHeader = "PMU1-FQ,PMU1-PA,PMU2-FQ,PMU2-PA,PMU3-FQ,PMU3-PA,PMU4-FQ,PMU4-PA,PMU4-QF";

    private static Host Islanding(string inputs = "PMU1-FQ;PMU1-PA;PMU2-FQ;PMU2-PA;PMU3-FQ;PMU3-PA;PMU4-FQ;PMU4-PA;PMU4-QF;X-FQ", string settings = "")
    {
        // The doubled braces in the interpolated string produce the literal braces around the key
        // list.
        Host host = new(IslandingConfig, "IslandingDetection.IslandingDetection", "ISLAND1", $"inputMeasurementKeys={{{inputs}}}; framesPerSecond=10; {settings}", _ => { });
        host.Adapter.Initialize();
        return host;
    }

    // Three PMUs at 60 Hz with fixed angles; the fourth from 2 s on at 60.1 Hz with its angle advancing 36°/s,
    // and a bad quality value in frame 70
    private static Host IslandingScenario()
    {
        Host host = Islanding();
        host.QueueFrames(Frames(IslandingHeader, 80, i => i < 20
            ? "60,0,60,-5,60,5,60,10,0"
            : FormattableString.Invariant($"60,0,60,-5,60,5,60.1,{(10 + 3.6 * (i - 20) + 180) % 360 - 180},{(i == 70 ? 1 : 0)}")));
        return host;
    }

    [Fact]
    public void Islanding_Initialize_CreatesSummaryAndDeviceIslandOutputsAndNeedsAngles()
    {
        using (Host host = Islanding())
        {
            // There are three summary outputs under the adapter's name, then one island output per
            // device. The device-less X-FQ row gets none.
            Assert.Equal(
                ["ISLAND1!ISLANDINGALARM", "ISLAND1!FREQUENCYBASEDISLANDING", "ISLAND1!ANGLEBASEDISLANDING", "PMU1!ISLAND", "PMU2!ISLAND", "PMU3!ISLAND", "PMU4!ISLAND"],
                host.Adapter.OutputMeasurements.Select(m => m.Key.ToString()));
        }

        // Initialize runs inside Islanding, so frequencies without any angles throw out of the
        // helper itself.
        Assert.Throws<InvalidOperationException>(() => Islanding("PMU1-FQ;PMU2-FQ"));
    }

    [Fact]
    public void Islanding_Frames_RaiseAlarmsAfterThresholdTimesAndIslandOnlyTheFourthPmu()
    {
        using Host host = IslandingScenario();

        // Frequency exceeds from frame 20 on and the angle change over 3 s from frame 29: each counts 3 s from its last valid frame
        Assert.Equal(49, Values(host, "ISLAND1!FREQUENCYBASEDISLANDING").First(kvp => kvp.Value == 1).Key);
        Assert.Equal(58, Values(host, "ISLAND1!ANGLEBASEDISLANDING").First(kvp => kvp.Value == 1).Key);
        // The summary alarm first rises at 58, together with the angle-based alarm, not at 49 with
        // the frequency one.
        Assert.Equal(58, Values(host, "ISLAND1!ISLANDINGALARM").First(kvp => kvp.Value == 1).Key);
        Assert.Equal(1, Values(host, "ISLAND1!ISLANDINGALARM")[79]);
        // Frame 79 is the last frame; only the fourth PMU, the one that drifts, is islanded.
        Assert.Equal([0, 0, 0, 1], new[] { "PMU1", "PMU2", "PMU3", "PMU4" }.Select(pmu => Values(host, pmu + "!ISLAND")[79]));
    }

    [Fact]
    public void Islanding_BadQuality_GivesNoIslandOutputForThatFrame()
    {
        using Host host = IslandingScenario();
        Dictionary<int, double> island = Values(host, "PMU4!ISLAND");

        // Frame 70 has flag value 1. No island value is published for it, yet the frames on each
        // side still carry 1.
        Assert.False(island.ContainsKey(70));
        Assert.Equal(1, island[69]);
        Assert.Equal(1, island[71]);
    }

    [Fact]
    public void Islanding_Commands_ShowDeviationAngleDifferencesAndFlags()
    {
        using Host host = IslandingScenario();

        // PMU4 runs at 60.1 Hz against 60, so its deviation is 0.1. The [\s\S]* part of the
        // pattern spans the lines between the two entries.
        Assert.Matches(@"\[PMU1\] 0\r?\n[\s\S]*\[PMU4\] 0\.1", host.Run("GetFrequencyDetails"));
        // At frame 79 PMU4's angle is 10 + 3.6 × 59 = 222.4, which wraps to -137.6 against PMU1's
        // 0. The lowercase pmu4 still finds the device.
        Assert.Contains("[PMU1] -137.600", host.Run("GetAngleDetails pmu4"));
        Assert.Contains("[PMU4] NaN", host.Run("GetAngleDetails PMU4"));
        // An unknown device gives an empty string rather than an error.
        Assert.Equal(string.Empty, host.Run("GetAngleDetails PMU9"));
        // ReplaceLineEndings makes EndsWith independent of the newline style the command writes.
        Assert.EndsWith("...\n[PMU4] FAV\n", host.Run("GetIslandingDetails").ReplaceLineEndings("\n"));
    }

    [Fact]
    public void Islanding_AngleDifferenceWrapsAround180Degrees()
    {
        // The fourth PMU's angle advances 1°/s through 180° to -180°: a change of 3° over the 3 s span, not 357°
        using Host host = Islanding(settings: "DeltaAngleThresholdTime=1");
        // At frame 10, 179 + 1 = 180 wraps to -180. Thirty frames on, the angle is -177, a change
        // of 3°.
        host.QueueFrames(Frames(IslandingHeader, 60, i => FormattableString.Invariant($"60,0,60,0,60,0,60,{(179 + 0.1 * i + 180) % 360 - 180},0")));

        Assert.DoesNotContain(1.0, Values(host, "ISLAND1!ANGLEBASEDISLANDING").Values);
    }

    #endregion
}
