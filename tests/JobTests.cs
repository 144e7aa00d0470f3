/*
 * End-to-end xUnit tests that each start the whole app through App, drive it with console commands
 * through Program.Execute and with the GSPro simulator's own commands, then let frames run with
 * Until or Run until the screen, the log or the simulator's traffic shows the expected result.
 * Flags and Values read booleans and numbers out of a message the simulator received, so
 * assertions compare plain arrays. Most tests go through Program.Execute, while a few call the
 * scene's Manager, Sensor or GSPro object directly. Each App is disposed by using, which
 * disconnects the socket, quits the app and closes the simulator before the next test starts its
 * own.
 */
using System.Diagnostics;
using System.Linq;

using GSPro;
using Newtonsoft.Json.Linq;
using StatsServer;
using UnityEngine;
using Xunit;

public class JobTests
{
    /// <summary>
    /// Reads the named ShotDataOptions booleans in the order given, so the expected array lines up
    /// with the option names.
    /// </summary>
    private static bool[] Flags(JObject message, params string[] options) =>
        options.Select(option => (bool)message["ShotDataOptions"][option]).ToArray();

    /// <summary>
    /// Reads numbers under one part such as BallData as doubles, so int and float fields both
    /// compare against one double array.
    /// </summary>
    private static double[] Values(JObject message, string part, params string[] keys) =>
        keys.Select(key => (double)message[part][key]).ToArray();

    [Fact]
    public void StartLoadsTheGSProSceneAndConnectsWithoutAClick()
    {
        using App app = new App();
        // The start alone sets this window size, connects to the simulator with exactly one log
        // line and hides the GSPro connect button.
        Assert.Equal((1086, 520), (Screen.width, Screen.height));
        Assert.Equal("Connected GSPro\n", app.Log);
        Assert.StartsWith("GSPro:    circle green, button \"Connect\" hidden", Program.DescribeScreen());
    }

    [Fact]
    public void WithoutGSProTheButtonIsShownConnectsLaterAndComesBackOnADrop()
    {
        using App app = new App(gspro: false);
        // With no simulator on the port the connect at start fails and the button is offered; the
        // simulator is then started on that same port and the gspro command retries.
        Assert.StartsWith("GSPro:    circle red, button \"Connect\" shown enabled", Program.DescribeScreen());
        app.Sim = new GSProSim.OpenConnectServer(app.GSProPort);
        Program.Execute("gspro");
        app.Until(() => app.Scene.GSProCircle.color == Color.green && !app.Scene.GSProConnectButton.gameObject.activeSelf);

        // The simulator drops the socket; the app must notice it, show the button again, turn the
        // circle red and log the loss after the earlier connect.
        app.Sim.Execute("drop");
        app.Until(() => app.Scene.GSProConnectButton.gameObject.activeSelf && app.Scene.GSProCircle.color == Color.red);
        Assert.EndsWith("Connected GSPro\nDisconnected from GSPro\n", app.Log);
    }

    [Fact]
    public void ScanGivesUpAfter10SecondsOrListsEachSensorOnce()
    {
        using App app = new App(gspro: false);
        // Powered off, the stub reports no sensor, so the scan must stop by itself: after more
        // than 9.9 s and within the 11 s budget, with the button reset and the hint logged.
        Program.Execute("power off");
        Program.Execute("scan");
        Stopwatch clock = Stopwatch.StartNew();
        app.Until(() => app.Scene.ScanButtonText.text == "Scan", 11);
        Assert.True(clock.Elapsed.TotalSeconds > 9.9 && !app.Scene.Sensor.IsScanning);
        Assert.Contains("Make sure Bluetooth is available and the launch monitor is powered on.", app.Log);

        Program.Execute("power on");
        Program.Execute("scan");
        // The stub reports every sensor every 0.5 s, so 1.5 s gives several reports of each; one
        // entry per sensor in the list and one log line show repeats are dropped, and the caption
        // shows the first sensor.
        app.Run(1.5);
        Assert.Contains("Dropdown: [DRANOFEN-A1, DRANOFEN-B2], caption \"DRANOFEN-A1\"", Program.DescribeScreen());
        Assert.Equal(1, app.Count("Scanned DRANOFEN-B2"));
    }

    [Fact]
    public void SensorConnectsAnnouncesItselfDisconnectsOrFails()
    {
        using App app = new App();
        // Once connected, the sensor's announcement shot, with zero speed and launch angle, is the
        // only message the simulator has received.
        app.ConnectSensor();
        Assert.EndsWith("Connected bluetooth\n", app.Log);
        Assert.Equal(new[] { 0.0, 0 }, Values(app.Sim.Received.Single(), "BallData", "Speed", "VLA"));

        // Player information sets the club once and a battery report shows the text; connect while
        // connected then disconnects, turning the circle red and hiding the battery.
        app.Sim.Execute("player RH DR 250");
        Program.Execute("battery 80 1");
        app.Until(() => app.Scene.BatteryText.enabled && app.ClubsSet().Length == 1);
        Program.Execute("connect");
        app.Until(() => app.Scene.BleConnectButtonText.text == "Connect");
        Assert.Contains("Sensor:   circle red", Program.DescribeScreen());
        Assert.False(app.Scene.BatteryText.enabled);
        // The club state was forgotten, so the same player information sets the club again.
        app.Sim.Execute("player RH DR 250");
        app.Until(() => app.ClubsSet().Length == 2);

        // Powered off, the stub's Connect brings up the link but no session, so the attempt must
        // fail and log it within 13 s, and the button must return to Connect.
        Program.Execute("power off");
        Program.Execute("connect");
        app.Until(() => app.Log.Contains("Failed connecting bluetooth, Please try again in a moment."), 13);
        app.Until(() => app.Scene.BleConnectButtonText.text == "Connect");
    }

    [Fact]
    public void ReadinessIsSentAloneAndTheSoundPlaysOncePerArming()
    {
        using App app = new App();
        app.ConnectSensor();

        // Selector at most 3: state 2 is ready, state 1 re-arms the sound that the acknowledged
        // announcement muted.
        Assert.Equal(new[] { false, false, true, true }, Flags(app.Sent("ready 1 2"),
            "ContainsBallData", "ContainsClubData", "LaunchMonitorIsReady", "LaunchMonitorBallDetected"));
        // State 1 reports neither ready nor detected and re-arms the sound; of the two ready
        // messages that follow only the first plays it, so the count over all four is 1.
        Assert.Equal(new[] { false, false }, Flags(app.Sent("ready 0 1"), "LaunchMonitorIsReady", "LaunchMonitorBallDetected"));
        app.Sent("ready 1 2");
        app.Sent("ready 1 2");
        Assert.Equal(1, app.Count("PlayOneShot ready"));

        // Selector above 3: state 1 is ready.
        app.Sim.Execute("player RH DR 250");
        app.Sent("ready 0 0");
        Assert.True(Flags(app.Sent("ready 1 1"), "LaunchMonitorIsReady")[0]);
        app.Sent("ready 1 1");
        Assert.Equal(2, app.Count("PlayOneShot ready"));
    }

    [Fact]
    public void ShotIsSentInMphWithSignsFlippedAndResentOnA5xxBeforeItsAck()
    {
        using App app = new App();
        app.ConnectSensor();
        // The announcement took shot number 2, so the first real shot is number 3.
        Assert.Equal(2, (int)app.Sim.Received.Single()["ShotNumber"]);
        JObject shot = app.Sent("shot 40 12 -2 3000 5 2900 -300");
        Assert.Equal(3, (int)shot["ShotNumber"]);
        // 40 m/s becomes 40 × 2.23694 = 89.4776 mph; VLA, HLA, total spin and backspin pass as
        // given, while spin axis 5 and side spin -300 change sign.
        Assert.Equal(new[] { 89.4776, 12, -2, 3000, -5, 2900, 300 },
            Values(shot, "BallData", "Speed", "VLA", "HLA", "TotalSpin", "SpinAxis", "BackSpin", "SideSpin"));
        app.Until(() => app.Count("OnResponseMessage::200") == 2);

        // With busy 1 the simulator turns shot 4 away once, so it is sent again and that copy
        // earns the third 200; the 501 that arrives after the 200 must cause no further copy,
        // leaving exactly 2.
        app.Sim.Execute("busy 1");
        Program.Execute("shot 30 10 1 2500 -3 2400 100");
        app.Until(() => app.Count("OnResponseMessage::200") == 3);
        app.Sim.Send(501, "late");
        app.Run(0.5);
        Assert.Equal(2, app.Sim.Received.Count(m => (int)m["ShotNumber"] == 4));
    }

    [Fact]
    public void ClubDataIsSent()
    {
        using App app = new App();
        app.ConnectSensor();
        // Club data goes alone, with ContainsBallData false, and its four values pass unchanged.
        JObject club = app.Sent("club 1.5 -2 -3 14");
        Assert.Equal(new[] { true, false }, Flags(club, "ContainsClubData", "ContainsBallData"));
        Assert.Equal(new[] { 1.5, -2, -3, 14 }, Values(club, "ClubData", "Path", "FaceToTarget", "AngleOfAttack", "Loft"));
    }

    [Fact]
    public void BatteryLevelSetsTextCoverAndChargingSprite()
    {
        using App app = new App(gspro: false);
        app.ConnectSensor();
        // Posts a battery report, lets frames run so the handler applies it, and returns text,
        // cover fill and sprite name for one comparison.
        string Battery(string battery)
        {
            Program.Execute("battery " + battery);
            app.Run(0.1);
            return $"{app.Scene.BatteryText.text} {app.Scene.BatteryCoverImage.fillAmount} {app.Scene.BatteryImage.sprite.name}";
        }
        // Level 75 leaves the cover at 0, 50 gives 0.25, 25 gives 0.5 and 24 gives 0.75, so 25
        // still falls in the 0.5 step; state 2 shows the charging sprite with the cover at 0 even
        // at 10%.
        Assert.Equal(new[] { "75% 0 battery", "50% 0.25 battery", "25% 0.5 battery", "24% 0.75 battery", "10% 0 battery-charging" },
            new[] { "75 1", "50 1", "25 1", "24 1", "10 2" }.Select(Battery));
        Assert.True(app.Scene.BatteryText.enabled);
    }

    [Fact]
    public void PlayerInfoSetsTheClubOnlyOnAChange()
    {
        using App app = new App();
        // Of these six and the message without a club, only three set the club: the repeat, the
        // unknown code XX, I7 at distance 0 and the clubless message set nothing, and LH gives 1
        // as the first number.
        foreach (string player in new[] { "RH DR 250", "RH DR 250", "RH XX 250", "RH I7 0", "LH DR 250", "RH PT 5" })
        {
            app.Sim.Execute("player " + player);
        }
        app.Sim.Send(201, "no club", new { Handed = "RH", DistanceToTarget = 100 });
        // Waits for all seven to be handled, so a late message cannot still add a call after the
        // check.
        app.Until(() => app.Count("OnPlayerInfoMessage") == 7);
        Assert.Equal(new[] { "(0, 4, 1)", "(1, 4, 1)", "(0, 7, 1)" }, app.ClubsSet());
    }

    [Fact]
    public void DetectionStartsAfterTheReadySignalAndStopsAtRoundEnd()
    {
        using App app = new App();
        // Detection must not start at the ready signal itself: at least 1.5 s must pass between
        // them.
        Stopwatch clock = Stopwatch.StartNew();
        app.Sim.Execute("ready");
        app.Until(() => app.Scene.Sensor.IsDetecting);
        Assert.True(clock.Elapsed.TotalSeconds >= 1.5);
        app.Sim.Execute("end");
        app.Until(() => !app.Scene.Sensor.IsDetecting);
    }

    [Fact]
    public void QuitClosesTheSocketAndDisconnectsTheSensor()
    {
        using App app = new App();
        app.ConnectSensor();
        // Quit drops both links before it returns, checked without running a frame; the simulator
        // sees its socket close only later, so that is polled.
        Application.Quit();
        Assert.False(app.Scene.GSPro.IsConnected || app.Scene.Sensor.IsConnected);
        app.Until(() => !app.Sim.IsConnected);
    }

    [Fact]
    public void SwingStickModeMirrorsTheSelectorAndSwitchesThePutter()
    {
        using App app = new App();
        // After the driver's (0, 4, 1), turning swing stick mode on sets selector 2, turning it
        // off restores 4, and the putter then gives 7, four calls in all.
        app.Sim.Execute("player RH DR 250");
        app.Until(() => app.ClubsSet().Length == 1);
        app.Scene.Manager.SetSwingStickMode(true, false);
        app.Scene.Manager.SetSwingStickMode(false, false);
        app.Sim.Execute("player RH PT 5");
        app.Until(() => app.ClubsSet().Length == 4);
        // Setting the second argument sets selector 3 at once; afterwards the driver still gives 4
        // but the putter gives 3 instead of 7, seven calls in all.
        app.Scene.Manager.SetSwingStickMode(false, true);
        // With the PT flag, player information chooses the putter's virtual selector.
        app.Sim.Execute("player RH DR 250");
        app.Sim.Execute("player RH PT 5");
        app.Until(() => app.ClubsSet().Length == 7);
        Assert.Equal(new[] { "(0, 4, 1)", "(0, 2, 1)", "(0, 4, 1)", "(0, 7, 1)", "(0, 3, 1)", "(0, 4, 1)", "(0, 3, 1)" }, app.ClubsSet());
    }

    [Fact]
    public void StateIsSavedAndRestored()
    {
        using App app = new App();
        app.ConnectSensor();
        // Saved with a right-handed driver, changed to a left-handed I7 at 150, which gives (1, 6,
        // 7), then loaded: the load sets the saved club again as the third call.
        app.Sim.Execute("player RH DR 250");
        app.Scene.Sensor.Detect(1);
        app.Until(() => app.ClubsSet().Length == 1);
        app.Scene.Manager.SaveCurrentState();
        app.Sim.Execute("player LH I7 150");
        app.Until(() => app.ClubsSet().Length == 2);
        app.Scene.Manager.LoadLastState();
        Assert.Equal(new[] { "(0, 4, 1)", "(1, 6, 7)", "(0, 4, 1)" }, app.ClubsSet());

        // Detection is saved as off, so loading after turning it on must turn it off again.
        app.Scene.Sensor.Detect(0);
        app.Scene.Manager.SaveCurrentState();
        app.Scene.Sensor.Detect(1);
        app.Scene.Manager.LoadLastState();
        Assert.False(app.Scene.Sensor.IsDetecting);
    }

    [Fact]
    public void ShotMessageIsResentUntilA200()
    {
        using App app = new App();
        app.ConnectSensor();
        // busy 2 makes the simulator refuse twice, so shot 9, built and sent directly, goes out
        // three times; a further second with no fourth copy shows sending stops at the 200.
        app.Sim.Execute("busy 2");
        new GSProShotMessage(app.Scene.GSPro, new BallData { Speed = 120 }, 9).Send();
        int Copies() => app.Sim.Received.Count(m => (int)m["ShotNumber"] == 9);
        app.Until(() => Copies() == 3);
        app.Run(1);
        Assert.Equal(3, Copies());
    }

    [Fact]
    public void TheDeviceIsReportedOnceBothAreConnected()
    {
        using App app = new App();
        using StatsHttpServer stats = new StatsHttpServer(app.StatsPort);
        app.ConnectSensor();
        // The report waits for both links; after one more second still exactly one request must
        // have come, carrying the connector name and the sensor's id.
        app.Until(() => stats.Requests.Count > 0);
        app.Run(1);
        Assert.Contains("cn=gspro&sn=" + app.Scene.Sensor.GetDeviceUuid(), Assert.Single(stats.Requests));
        Assert.NotEmpty(app.Scene.Sensor.GetDeviceUuid());
    }

    [Fact]
    public void FirmwareFlagsFollowTheVersions()
    {
        // Flags rise with the LM version: 1.5.99 has none, 1.6.18 with OS 1.1 has only the valid
        // flag, and 1.8.23 has all three for OS 1.1 and 1.2 but not 1.0.9.
        FirmwareVersion lm15 = new FirmwareVersion("2.0", "1.5.99"), lm16 = new FirmwareVersion("2.0", "1.6.18"), lm18 = new FirmwareVersion("2.0", "1.8.23");
        lm16.SetOSVersion("1.1");
        Assert.Equal((false, false, true, false, false), (lm15.UseValidFlag, lm15.UseClubState, lm16.UseValidFlag, lm16.UseClubState, lm16.UseSpinMode));
        Assert.Equal(new[] { false, true, true }, new[] { "1.0.9", "1.1", "1.2" }.Select(os =>
        {
            lm18.SetOSVersion(os);
            return lm18.UseValidFlag && lm18.UseClubState && lm18.UseSpinMode;
        }));
        // The first comparison is pinned at 1, and 2 and 2.0 compare equal.
        Assert.Equal((1, 0), (FirmwareVersion.CompareVersions("1.8.5", "1.8.23"), FirmwareVersion.CompareVersions("2", "2.0")));

        // Reset empties all three version strings and clears every flag.
        lm18.Reset();
        Assert.Equal(("", "", "", false, false, false), (lm18.MMI, lm18.LM, lm18.OS, lm18.UseValidFlag, lm18.UseClubState, lm18.UseSpinMode));
    }
}
